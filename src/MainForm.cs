/*
 * Runs a fixed-size window that walks the user through signing in, picking a remote subject, and
 * choosing an import folder and frequency, then shows an overview of saved pairings and downloaded
 * batches waiting for import confirmation. Every page is a panel inside one content area, and GoTo
 * and ShowOverview switch between them: step numbers 1 to 3 are the wizard and 4 is the overview.
 * Pairings are written to disk with Pairing.SaveAll before the in-memory list changes, and
 * WriteConfig and Scheduler.Register then bring the scheduled background job in line with them.
 * Batches are reloaded from disk on every overview refresh and are confirmed, reported or
 * cancelled through Api calls, with the local record moved or deleted afterwards. A manual pull
 * and diagnostics collection run off the UI thread and hand their results back through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvsaTia
{
    /// <summary>
    /// Background work started by this form does not touch controls itself; it posts a completion
    /// method back to the UI thread, and the busy and diagnosing flags keep a second run from
    /// starting meanwhile.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Filled by LoadSubjects from the server and cleared on logout; the list view items carry
        /// the same Subject objects in their Tag.
        /// </summary>
        List<Subject> subjects = new List<Subject>();
        /// <summary>
        /// Replaced as a whole only after Pairing.SaveAll has succeeded, so it always matches what
        /// was last written to disk; its order is the display order of the pairings list.
        /// </summary>
        List<Pairing> pairings = new List<Pairing>();
        /// <summary>
        /// Reloaded from disk by RefreshBatches; RefreshPairings and SavePairing count pending
        /// batches per subject from it, so those counts are only as fresh as the last
        /// RefreshBatches call.
        /// </summary>
        List<PendingBatch> batches = new List<PendingBatch>();
        /// <summary>
        /// Loaded once when the form is created; Get reads it with defaults, and SaveSettings
        /// writes back the five keys Api, Auth, Disc, Prefix and Mode.
        /// </summary>
        Dictionary<string, string> settings = Settings.Load();
        /// <summary>
        /// Set only by a successful DoLogin in this session and null before that; WriteConfig then
        /// falls back to the token endpoint kept with the stored tokens.
        /// </summary>
        OAuth.Endpoints endpoints;
        /// <summary>
        /// Subject being configured on step 3, taken from the subject list on step 2 or rebuilt
        /// from a saved pairing by EditPairing; UpdateSummary does nothing while it is null.
        /// </summary>
        Subject chosen;

        Panel header, stepsBar, content, footer;
        Panel pStep1, pStep2, pStep3, pOverview;
        Panel pnlAdv;
        Label lblStatus, lblAuthState, lblSummary, lblTask;
        FlatButton btnBack, btnNext, btnLogin;
        ListView lvSubjects, lvPairings, lvBatches;
        InfoBox infoAuth, infoSubj, infoDir, infoOverview;
        ComboBox cmbFreq;
        CheckBox chkApiKeyMode, chkAttachments, chkIncludeChanged;
        TextBox txtApi, txtAuth, txtDisc, txtPrefix, txtKey;
        Label lblImportDir, lblDirState;
        LinkLabel lnkChangeDir;
        FlatButton btnPull, btnDiag, btnOpenDir, btnConfirm, btnRefused, btnCancelBatch;
        /// <summary>
        /// True while diagnostics are being collected; it blocks a second collection and makes
        /// OnFormClosing cancel the close.
        /// </summary>
        bool diagnosing;
        /// <summary>
        /// Id of the subject whose default folder and options were last applied on step 3, so
        /// returning to step 3 for the same subject keeps the user's changes.
        /// </summary>
        string dirPreselectedFor;
        ToolTip toolTip = new ToolTip();
        string importDir = "";
        Label[] chips = new Label[3];
        /// <summary>
        /// 1 to 3 are the wizard steps shown as chips, 4 is the overview page; OnBack, OnNext and
        /// OverviewTick branch on this value.
        /// </summary>
        int step = 1;
        System.Windows.Forms.Timer overviewTimer;
        /// <summary>
        /// True while the manual pull thread runs; it disables the pull and batch buttons and makes
        /// OverviewTick skip its refresh.
        /// </summary>
        bool busy;
        string taskUser = "";
        string taskLogon = "";
        /// <summary>
        /// Starts at MinValue so the first quick RefreshTask call is always older than 60 seconds
        /// and queries the scheduler.
        /// </summary>
        DateTime taskCheckedAt = DateTime.MinValue;
        bool taskExists;
        Pairing editing;    // párovanie, ktoré sa práve upravuje

        const string DefaultPrefix = "/api/connector/v1";
        const string DefaultAuth = "https://app.elnoza.si/connector/omega";
        /// <summary>
        /// Height of the page area: the content panel starts at y 128 below the header and steps
        /// bar and ends at the footer at y 620, and 620 − 128 = 492.
        /// </summary>
        const int ContentHeight = 492;

        public MainForm()
        {
            Text = "Elnoza.si → HELIOS konektor";
            ClientSize = new Size(780, 700);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            // Prefers the icon embedded as the "app.ico" manifest resource at 32×32; any failure
            // is ignored and leaves Icon unset for the fallback below.
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    if (s != null) Icon = new Icon(s, 32, 32);
            }
            catch { }
            // Falls back to the icon associated with the running executable; if that fails too the
            // window keeps the default icon.
            if (Icon == null)
                try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
                catch { }

            // Bands are stacked top to bottom by absolute coordinates: header 0–76, steps bar
            // 76–128, content 128–620, footer 620–700 in a 700-pixel-high client area.
            BuildHeader();
            BuildSteps();
            BuildFooter();

            content = new Panel();
            content.SetBounds(0, 128, 780, ContentHeight);
            Controls.Add(content);

            // Each builder adds a hidden page to the content panel; nothing becomes visible until
            // GoTo or ShowOverview runs below.
            BuildStep1();
            BuildStep2();
            BuildStep3();
            BuildOverview();

            // With saved pairings the window opens on the overview, otherwise on the sign-in step.
            pairings = Pairing.LoadAll();
            if (pairings.Count > 0)
            {
                // A failure to re-point the scheduled task is only logged so the overview still
                // opens.
                try { AdoptScheduledTask(); }
                catch (Exception ex) { LogUi("adopt scheduled task", ex); }
                ShowOverview();
            }
            else
                GoTo(1);
        }

        void BuildHeader()
        {
            // 76-pixel header band with logo, title and subtitle; the separator line sits on its
            // last pixel row at y 75.
            header = new Panel();
            header.SetBounds(0, 0, 780, 76);
            header.BackColor = Color.White;
            Controls.Add(header);

            var logo = new PictureBox();
            logo.SetBounds(28, 18, 40, 40);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = Brand.Logo;
            header.Controls.Add(logo);

            var title = new Label();
            title.Text = "Elnoza.si → HELIOS";
            title.Font = new System.Drawing.Font("Segoe UI Semibold", 15f);
            title.ForeColor = Brand.Ink;
            title.AutoSize = true;
            title.Location = new Point(80, 16);
            header.Controls.Add(title);

            var sub = new Label();
            sub.Text = "Prenos zaúčtovaného účtovného denníka do HELIOS iNuvio / Easy";
            sub.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            sub.ForeColor = Brand.Muted;
            sub.AutoSize = true;
            sub.Location = new Point(82, 46);
            header.Controls.Add(sub);

            // The separator is added to the form rather than the header panel, at the same y the
            // header's bottom edge uses.
            var rule = new Panel();
            rule.SetBounds(0, 75, 780, 1);
            rule.BackColor = Brand.Line;
            Controls.Add(rule);
        }

        void BuildSteps()
        {
            // The chip bar holds three step labels; their positions are computed in the loop so
            // each arrow lands in the gap after its chip.
            stepsBar = new Panel();
            stepsBar.SetBounds(0, 76, 780, 52);
            stepsBar.BackColor = Brand.Soft;
            Controls.Add(stepsBar);

            string[] names = { "1  Prihlásenie", "2  Subjekt", "3  Priečinok a frekvencia" };
            int x = 28;
            for (int i = 0; i < 3; i++)
            {
                var ch = new Label();
                ch.Text = names[i];
                ch.AutoSize = false;
                ch.TextAlign = ContentAlignment.MiddleCenter;
                ch.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f);
                // Worked layout: chip 1 at x 28 (width 150), x becomes 190, arrow at 180 and x
                // becomes 200; chip 2 at 200, x becomes 362, arrow at 352 and x becomes 372; chip
                // 3 at 372 with the wider width 210 for its longer text.
                ch.SetBounds(x, 11, i == 2 ? 210 : 150, 30);
                chips[i] = ch;
                stepsBar.Controls.Add(ch);
                x += ch.Width + 12;
                // No arrow after the last chip.
                if (i < 2)
                {
                    var arrow = new Label();
                    arrow.Text = "›";
                    arrow.ForeColor = Brand.Muted;
                    arrow.Font = new System.Drawing.Font("Segoe UI", 14f);
                    arrow.AutoSize = true;
                    arrow.Location = new Point(x - 10, 8);
                    stepsBar.Controls.Add(arrow);
                    x += 10;
                }
            }
        }

        /// <summary>
        /// Colours each chip by its relation to the current step: the current one filled with the
        /// accent colour, earlier ones white with accent text, later ones grey; for example on step
        /// 2 chip 1 is done, chip 2 is current and chip 3 is grey.
        /// </summary>
        void PaintChips()
        {
            for (int i = 0; i < 3; i++)
            {
                int n = i + 1;
                var ch = chips[i];
                if (n == step) { ch.BackColor = Brand.Accent; ch.ForeColor = Color.White; }
                else if (n < step) { ch.BackColor = Color.White; ch.ForeColor = Brand.Accent; }
                else { ch.BackColor = Color.FromArgb(0xe8, 0xea, 0xed); ch.ForeColor = Brand.Muted; }
                // A fresh rounded Region is assigned on every call, clipping the label to a pill
                // shape with radius 15.
                ch.Region = new Region(Brand.Round(new Rectangle(0, 0, ch.Width, ch.Height), 15));
            }
            // The bar is hidden on the overview (step 4), where every chip would otherwise count
            // as done.
            stepsBar.Visible = step >= 1 && step <= 3;
        }

        void BuildFooter()
        {
            // Footer band at y 620 holding the status text and the Back/Next buttons shared by all
            // wizard steps.
            footer = new Panel();
            footer.SetBounds(0, 620, 780, 80);
            footer.BackColor = Color.White;
            Controls.Add(footer);

            var rule = new Panel();
            rule.SetBounds(0, 0, 780, 1);
            rule.BackColor = Brand.Line;
            footer.Controls.Add(rule);

            lblStatus = new Label();
            lblStatus.AutoSize = false;
            lblStatus.SetBounds(28, 22, 480, 40);
            lblStatus.ForeColor = Brand.Muted;
            lblStatus.Font = new System.Drawing.Font("Segoe UI", 9.25f);
            footer.Controls.Add(lblStatus);

            btnBack = new FlatButton();
            btnBack.Primary = false;
            btnBack.Text = "Späť";
            btnBack.SetBounds(520, 20, 100, 40);
            // Back and Next are single buttons whose handlers decide what to do from the current
            // step value.
            btnBack.Click += (s, e) => OnBack();
            footer.Controls.Add(btnBack);

            btnNext = new FlatButton();
            btnNext.Text = "Pokračovať";
            btnNext.SetBounds(632, 20, 120, 40);
            btnNext.Click += (s, e) => OnNext();
            footer.Controls.Add(btnNext);
        }

        // ---------- pomocníci pre stránky ----------

        Label H(Panel p, string text, int y)
        {
            // Page heading in the larger semibold font, always at the left margin x 28.
            var l = new Label();
            l.Text = text;
            l.Font = new System.Drawing.Font("Segoe UI Semibold", 13f);
            l.ForeColor = Brand.Ink;
            l.AutoSize = true;
            l.Location = new Point(28, y);
            p.Controls.Add(l);
            return l;
        }

        Label P(Panel p, string text, int y, int w)
        {
            // Paragraph label with a fixed height of 44; callers that need a shorter block set
            // Height on the returned label.
            var l = new Label();
            l.Text = text;
            l.Font = new System.Drawing.Font("Segoe UI", 9.75f);
            l.ForeColor = Brand.Muted;
            l.AutoSize = false;
            l.SetBounds(28, y, w, 44);
            p.Controls.Add(l);
            return l;
        }

        Label Small(Panel p, string text, int x, int y)
        {
            // Small muted caption sized to its text at the given position.
            var l = new Label();
            l.Text = text;
            l.Font = new System.Drawing.Font("Segoe UI", 9f);
            l.ForeColor = Brand.Muted;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            p.Controls.Add(l);
            return l;
        }

        LinkLabel Link(Panel p, string text, int x, int y, Action a)
        {
            // Link label whose click runs the given action; the active colour is a darker shade of
            // the accent.
            var l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            l.LinkColor = Brand.Accent;
            l.ActiveLinkColor = Brand.Darker(Brand.Accent, 0.8);
            l.LinkClicked += (s, e) => a();
            p.Controls.Add(l);
            return l;
        }

        FlatButton Btn(Panel p, string text, int x, int y, int w, bool primary, Action a)
        {
            // Button 36 pixels high whose Click runs the given action; primary selects the filled
            // style.
            var b = new FlatButton();
            b.Primary = primary;
            b.Text = text;
            b.SetBounds(x, y, w, 36);
            b.Click += (s, e) => a();
            p.Controls.Add(b);
            return b;
        }

        Panel Page()
        {
            // Full-size page panel added to the content area and hidden until GoTo or ShowOverview
            // makes it visible.
            var pnl = new Panel();
            pnl.SetBounds(0, 0, 780, ContentHeight);
            pnl.BackColor = Color.White;
            pnl.Visible = false;
            content.Controls.Add(pnl);
            return pnl;
        }

        // ---------- krok 1: prihlásenie ----------

        void BuildStep1()
        {
            // Sign-in page: the login button, current auth state, logout link and a collapsible
            // panel for server addresses and the API key.
            pStep1 = Page();
            H(pStep1, "Aký účet má konektor v HELIOS-e použiť?", 22);
            P(pStep1, "Prihlásenie obnovuje prístup tichým spôsobom; nové prihlasovacie okno sa bežne neotvára. Prihlásiť sa môže niekto, kto v subjekte už pracuje – konektor iba zakladá doklady, nič neplatí ani neodosiela e-faktúry.", 58, 700);

            btnLogin = new FlatButton();
            btnLogin.Text = "Prihlásiť sa cez elnoza.si";
            btnLogin.SetBounds(28, 116, 300, 46);
            btnLogin.Font = new System.Drawing.Font("Segoe UI Semibold", 11f);
            btnLogin.Click += (s, e) => DoLogin();
            pStep1.Controls.Add(btnLogin);

            lblAuthState = new Label();
            lblAuthState.AutoSize = true;
            lblAuthState.Location = new Point(28, 172);
            lblAuthState.Font = new System.Drawing.Font("Segoe UI", 9.75f);
            pStep1.Controls.Add(lblAuthState);

            // Logout revokes the stored tokens when there are any, then clears them and the loaded
            // subjects; failures are logged and shown in the auth info box.
            Link(pStep1, "Odhlásiť", 28, 196, delegate
            {
                try
                {
                    var tok = Vault.LoadTokens();
                    if (tok != null)
                        OAuth.RevokeBestEffort(tok);
                    // Runs whether or not tokens were found, so the stored state ends up empty in
                    // both cases.
                    Vault.ClearTokens();
                    subjects.Clear();
                    RefreshAuth();
                    Status("Odhlásené.", Brand.Muted);
                }
                catch (Exception ex)
                {
                    LogUi("logout", ex);
                    infoAuth.Show("Odhlásenie sa nepodarilo dokončiť: " + ex.Message, Brand.Bad);
                }
            });

            infoAuth = new InfoBox();
            infoAuth.SetBounds(28, 222, 724, 56);
            pStep1.Controls.Add(infoAuth);

            // Toggles the advanced panel; GoTo(1) hides it again each time the sign-in step is
            // entered.
            Link(pStep1, "Rozšírené nastavenia (adresa API, API kľúč)", 28, 286, delegate { pnlAdv.Visible = !pnlAdv.Visible; });

            pnlAdv = new Panel();
            pnlAdv.SetBounds(28, 308, 724, 184);
            pnlAdv.BackColor = Brand.Soft;
            pnlAdv.Visible = false;
            pStep1.Controls.Add(pnlAdv);

            Small(pnlAdv, "API base URL", 14, 9);
            // Fields start from saved settings and fall back to the built-in defaults when a key
            // is missing.
            txtApi = Tb(pnlAdv, Get("Api", "https://api.elnoza.si"), 170, 6, 530);
            Small(pnlAdv, "Prihlasovacia stránka", 14, 36);
            txtAuth = Tb(pnlAdv, Get("Auth", DefaultAuth), 170, 33, 530);
            Small(pnlAdv, "OAuth discovery URL", 14, 63);
            txtDisc = Tb(pnlAdv, Get("Disc", "https://api.elnoza.si/.well-known/openid-configuration"), 170, 60, 530);
            Small(pnlAdv, "Prefix endpointov", 14, 90);
            txtPrefix = Tb(pnlAdv, Get("Prefix", DefaultPrefix), 170, 87, 530);
            chkApiKeyMode = new CheckBox();
            chkApiKeyMode.Text = "Použiť API kľúč namiesto prihlásenia";
            chkApiKeyMode.AutoSize = true;
            chkApiKeyMode.Location = new Point(14, 117);
            // API key mode is on only when the saved Mode setting is exactly "apikey".
            chkApiKeyMode.Checked = Get("Mode", "oauth") == "apikey";
            // Switching mode re-evaluates authentication, which also enables or disables the login
            // and Next buttons.
            chkApiKeyMode.CheckedChanged += (s, e) => RefreshAuth();
            pnlAdv.Controls.Add(chkApiKeyMode);
            // The key box always starts empty; a saved key lives in the vault and is never loaded
            // back into the box.
            txtKey = Tb(pnlAdv, "", 170, 142, 420);
            txtKey.UseSystemPasswordChar = true;
            Small(pnlAdv, "API kľúč", 14, 145);
            var saveKey = new FlatButton();
            saveKey.Primary = false;
            saveKey.Text = "Uložiť kľúč";
            saveKey.SetBounds(600, 140, 100, 30);
            saveKey.Click += delegate
            {
                // Blank or whitespace-only input is ignored; after a successful save the box is
                // cleared and the auth state refreshed.
                if (txtKey.Text.Trim().Length > 0)
                {
                    try { Vault.SaveKey(txtKey.Text.Trim()); txtKey.Clear(); RefreshAuth(); Status("API kľúč uložený (šifrovane).", Brand.Ok); }
                    catch (Exception ex) { LogUi("save api key", ex); infoAuth.Show("API kľúč sa nepodarilo uložiť: " + ex.Message, Brand.Bad); }
                }
            };
            pnlAdv.Controls.Add(saveKey);
            Small(pnlAdv, "Dev/sandbox: dev-api.elnoza.si, dev.elnoza.si/connector/omega", 14, 167);
            Link(pnlAdv, "Zavrieť", 660, 117, delegate { pnlAdv.Visible = false; });
        }

        // ---------- krok 2: subjekt ----------

        void BuildStep2()
        {
            // Subject page: a list of subjects the account can reach, with an info box used when
            // the list is empty or loading fails.
            pStep2 = Page();
            H(pStep2, "Vyberte subjekt z elnoza.si", 22);
            P(pStep2, "Konektor preberá iba subjekty, v ktorých je váš účet (alebo API kľúč) členom. Vyberte subjekt, ktorý sa má spárovať s účtovným denníkom v HELIOS-e.", 58, 700);

            lvSubjects = new ListView();
            lvSubjects.View = View.Details;
            lvSubjects.FullRowSelect = true;
            lvSubjects.MultiSelect = false;
            lvSubjects.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvSubjects.BorderStyle = BorderStyle.FixedSingle;
            lvSubjects.Font = new System.Drawing.Font("Segoe UI", 10.5f);
            lvSubjects.SetBounds(28, 104, 724, 260);
            lvSubjects.Columns.Add("Subjekt", 400);
            lvSubjects.Columns.Add("IČO", 130);
            lvSubjects.Columns.Add("Vaša rola", 170);
            // Next is enabled only while a subject row is selected.
            lvSubjects.SelectedIndexChanged += (s, e) => btnNext.Enabled = lvSubjects.SelectedItems.Count > 0;
            pStep2.Controls.Add(lvSubjects);

            // Shares the list's position; LoadSubjects hides the list when it has a message to
            // show, so the box appears in its place.
            infoSubj = new InfoBox();
            infoSubj.SetBounds(28, 104, 724, 74);
            pStep2.Controls.Add(infoSubj);

            Link(pStep2, "Načítať znova", 28, 376, delegate { LoadSubjects(); });
        }

        // ---------- krok 3: priečinok + frekvencia ----------

        void BuildStep3()
        {
            // Folder and frequency page: folder with writability state, two options, frequency
            // choice, a summary line and an info box for folder problems.
            pStep3 = Page();
            H(pStep3, "Kam a ako často stiahnuť doklady", 22);
            // The paragraph is shortened to one 20-pixel row so the folder caption below at y 78
            // stays clear.
            P(pStep3, "Každý subjekt má vlastný priečinok a zvlášť v HELIOS-e naimportujete. Priečinok navrhujeme podľa názvu a IČO subjektu, zmeniť sa dá v Rozšírených nastaveniach. Prvý prenos stiahne doklady z celého bežného účtovného roka.", 50, 700).Height = 20;

            Small(pStep3, "Priečinok pre importné súbory", 28, 78);
            lblImportDir = new Label();
            lblImportDir.AutoSize = false;
            lblImportDir.AutoEllipsis = true;
            lblImportDir.SetBounds(28, 98, 620, 22);
            lblImportDir.Font = new System.Drawing.Font("Segoe UI", 9.75f);
            lblImportDir.ForeColor = Brand.Ink;
            pStep3.Controls.Add(lblImportDir);
            lnkChangeDir = Link(pStep3, "Zmeniť…", 656, 99, delegate { ChangeImportDir(); });
            // Kept in front because RefreshDirState moves the link over the wide folder label when
            // the path is long.
            lnkChangeDir.BringToFront();
            lblDirState = Small(pStep3, "", 28, 122);

            chkAttachments = new CheckBox();
            chkAttachments.Text = "Rozbaliť prílohy prijatých dokladov do podpriečinka PRILOHY";
            chkAttachments.AutoSize = true;
            chkAttachments.Location = new Point(28, 148);
            chkAttachments.Checked = true;
            // The summary line is rebuilt whenever any option on this page changes.
            chkAttachments.CheckedChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(chkAttachments);

            chkIncludeChanged = new CheckBox();
            chkIncludeChanged.Text = "Prenášať znova aj doklady zmenené po prenose (include_changed)";
            chkIncludeChanged.AutoSize = true;
            chkIncludeChanged.Location = new Point(28, 174);
            chkIncludeChanged.Checked = false;
            chkIncludeChanged.CheckedChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(chkIncludeChanged);
            var changedNote = new Label();
            changedNote.Text = "Bez tejto voľby sa doklady zmenené po prenose len zobrazia v paneli Účtovanie vo elnoza.si a účtovník rozhodne, či ich preniesť znova.";
            changedNote.AutoSize = false;
            changedNote.SetBounds(46, 196, 706, 32);
            changedNote.Font = new System.Drawing.Font("Segoe UI", 9f);
            changedNote.ForeColor = Brand.Muted;
            pStep3.Controls.Add(changedNote);

            Small(pStep3, "Frekvencia prenosu", 28, 236);
            cmbFreq = new ComboBox();
            cmbFreq.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFreq.Font = new System.Drawing.Font("Segoe UI", 10.5f);
            cmbFreq.Items.AddRange(new object[] { "každých 15 minút", "každých 30 minút", "každú hodinu", "každé 2 hodiny" });
            // Index 1 is "every 30 minutes", the same value Minutes returns by default.
            cmbFreq.SelectedIndex = 1;
            cmbFreq.SetBounds(28, 254, 202, 30);
            cmbFreq.SelectedIndexChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(cmbFreq);

            var info = new Label();
            info.Text = "Konektor stiahne dávku účtovného denníka (TXT pre Účetní deník – Import) a prílohy prijatých dokladov do zvoleného priečinka. Import do HELIOS-u spravíte ručne (Účetní deník → Import → načítať súbor); potom dávku potvrďte tlačidlom Potvrdiť import v prehľade.";
            info.AutoSize = false;
            info.SetBounds(28, 296, 724, 58);
            info.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            info.ForeColor = Brand.Ink;
            pStep3.Controls.Add(info);

            lblSummary = new Label();
            lblSummary.AutoSize = false;
            lblSummary.AutoEllipsis = true;
            lblSummary.SetBounds(28, 358, 724, 36);
            lblSummary.Font = new System.Drawing.Font("Segoe UI", 9.75f);
            lblSummary.ForeColor = Brand.Ink;
            pStep3.Controls.Add(lblSummary);

            infoDir = new InfoBox();
            infoDir.SetBounds(28, 398, 724, 56);
            pStep3.Controls.Add(infoDir);
        }

        void PrepareStep3()
        {
            // Defaults are applied only when the chosen subject differs from the last one
            // prepared, so going back to step 2 and forward with the same subject keeps the folder
            // and options the user set.
            if (chosen != null && chosen.Id != dirPreselectedFor)
            {
                dirPreselectedFor = chosen.Id;
                // Proposed folder comes from Pairing.DefaultImportDir using the subject's name and
                // ID number.
                importDir = Pairing.DefaultImportDir(chosen.Name, chosen.Ico);
                chkAttachments.Checked = true;
                chkIncludeChanged.Checked = false;
                cmbFreq.SelectedIndex = 1;
                infoDir.Clear();
            }
            // Folder state and summary are refreshed on every entry, including edits where
            // defaults were skipped.
            RefreshDirState();
            UpdateSummary();
        }

        void RefreshDirState()
        {
            // Shows the folder path with a full-path tooltip and a status line about whether it
            // can be written to or created.
            lblImportDir.Text = importDir;
            toolTip.SetToolTip(lblImportDir, importDir);
            // The change link follows the end of the path text but never goes past x 656; for
            // example a path measuring 300 pixels puts it at 28 + 300 + 8 = 336.
            lnkChangeDir.Left = System.Math.Min(656, lblImportDir.Left + TextRenderer.MeasureText(importDir, lblImportDir.Font).Width + 8);
            string user;
            // An existing folder is tested directly; the user name reported by the write check is
            // shown when writing is denied.
            if (System.IO.Directory.Exists(importDir))
            {
                if (FolderCheck.IsWritable(importDir, out user))
                { lblDirState.Text = "Priečinok existuje a dá sa doň zapisovať."; lblDirState.ForeColor = Brand.Muted; }
                else
                { lblDirState.Text = "⚠ Do priečinka sa nedá zapisovať: " + user; lblDirState.ForeColor = Brand.Warn; }
                return;
            }
            // For a folder that does not exist yet, the nearest existing parent decides the
            // message: no parent means the drive or share is unreachable, a writable parent means
            // it can be created later.
            var ancestor = FolderCheck.ExistingAncestor(importDir);
            if (ancestor == null)
            { lblDirState.Text = "⚠ Cesta nie je dostupná (disk alebo sieťová zložka neexistuje)."; lblDirState.ForeColor = Brand.Warn; }
            else if (FolderCheck.IsWritable(ancestor, out user))
            { lblDirState.Text = "Priečinok zatiaľ neexistuje, vytvorí sa pri uložení."; lblDirState.ForeColor = Brand.Muted; }
            else
            { lblDirState.Text = "⚠ Priečinok sa nedá vytvoriť, do " + ancestor + " sa nedá zapisovať: " + user; lblDirState.ForeColor = Brand.Warn; }
        }

        void ChangeImportDir()
        {
            // Lets the user pick another folder and re-checks write access at once.
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Vyberte priečinok, do ktorého má konektor ukladať dávky pre HELIOS (TXT, poznámky a prílohy). Môže byť aj na sieťovom disku.";
                dlg.ShowNewFolderButton = true;
                // The dialog opens at the current folder if it exists, otherwise at its nearest
                // existing parent, and at the dialog's own default if neither is found.
                string start = System.IO.Directory.Exists(importDir) ? importDir : FolderCheck.ExistingAncestor(importDir);
                if (!string.IsNullOrEmpty(start))
                    dlg.SelectedPath = start;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                // Cancel or an empty path leaves the current folder unchanged.
                string picked = dlg.SelectedPath.Trim();
                if (picked.Length == 0)
                    return;
                importDir = picked;
                string user;
                // An unwritable pick is still kept; the warning only tells the user that batches
                // will not download there.
                if (!FolderCheck.IsWritable(importDir, out user))
                    infoDir.Show("Do priečinka " + importDir + " sa nedá zapisovať (" + user + "). Vyberte iný priečinok alebo upravte oprávnenia; inak sa dávky nestiahnu.", Brand.Warn);
                else
                    infoDir.Clear();
                RefreshDirState();
                UpdateSummary();
            }
        }

        // ---------- prehľad ----------

        void BuildOverview()
        {
            // Overview page: pairings list and its actions, pending batch list and its actions,
            // scheduler state line and an info box.
            pOverview = Page();
            H(pOverview, "Prenosy", 18);
            var again = Link(pOverview, "Prihlásiť znova", 0, 22, delegate { GoTo(1); });
            // Right-aligns the link so it ends at x 752, the right edge of the lists.
            again.Left = 752 - again.PreferredWidth;
            P(pOverview, "Párované subjekty sa sťahujú do zvolených priečinkov podľa nastavenej frekvencie. Prihlásiť sa do konektora môže aj ktokoľvek iný. Dvoj-klik na riadok upraví nastavenia.", 46, 724).Height = 32;

            lvPairings = new ListView();
            lvPairings.View = View.Details;
            lvPairings.FullRowSelect = true;
            lvPairings.MultiSelect = false;
            lvPairings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvPairings.BorderStyle = BorderStyle.FixedSingle;
            lvPairings.Font = new System.Drawing.Font("Segoe UI", 10f);
            lvPairings.ShowItemToolTips = true;
            lvPairings.SetBounds(28, 82, 724, 86);
            lvPairings.Columns.Add("Subjekt elnoza.si", 170);
            lvPairings.Columns.Add("Priečinok", 160);
            lvPairings.Columns.Add("Frekvencia", 95);
            lvPairings.Columns.Add("Stav", 275);
            // Double-clicking a pairing row opens it on step 3 for editing.
            lvPairings.DoubleClick += (s, e) => EditPairing();
            pOverview.Controls.Add(lvPairings);

            int y = 174;
            // Clearing editing makes step 3 create a new pairing instead of replacing one.
            Btn(pOverview, "Pridať ďalší subjekt", 28, y, 150, true, delegate { editing = null; GoTo(2); LoadSubjects(); });
            btnPull = Btn(pOverview, "Stiahnuť teraz", 186, y, 120, false, PullNow);
            Btn(pOverview, "Upraviť…", 314, y, 90, false, EditPairing);
            Btn(pOverview, "Odstrániť vybrané", 412, y, 136, false, RemovePairing);
            btnOpenDir = Btn(pOverview, "Otvoriť priečinok", 556, y, 130, false, OpenFolder);

            var noteHead = new Label();
            noteHead.Text = "Dávky čakajúce na potvrdenie importu";
            noteHead.Font = new System.Drawing.Font("Segoe UI Semibold", 11f);
            noteHead.ForeColor = Brand.Ink;
            noteHead.AutoSize = true;
            noteHead.Location = new Point(28, 218);
            pOverview.Controls.Add(noteHead);

            lvBatches = new ListView();
            lvBatches.View = View.Details;
            lvBatches.FullRowSelect = true;
            lvBatches.MultiSelect = false;
            lvBatches.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvBatches.BorderStyle = BorderStyle.FixedSingle;
            lvBatches.Font = new System.Drawing.Font("Segoe UI", 10f);
            lvBatches.ShowItemToolTips = true;
            lvBatches.SetBounds(28, 242, 724, 96);
            lvBatches.Columns.Add("Subjekt", 135);
            lvBatches.Columns.Add("Súbor", 190);
            lvBatches.Columns.Add("Dokladov", 65, HorizontalAlignment.Right);
            lvBatches.Columns.Add("Stiahnuté", 90);
            lvBatches.Columns.Add("Stav", 220);
            lvBatches.SelectedIndexChanged += (s, e) => UpdateBatchButtons();
            pOverview.Controls.Add(lvBatches);

            int yb = 346;
            // Confirm, refused and cancel buttons are enabled by UpdateBatchButtons, which
            // requires a selected batch and no running pull.
            btnConfirm = Btn(pOverview, "Potvrdiť import", 28, yb, 130, true, ConfirmBatch);
            btnRefused = Btn(pOverview, "Odmietnuté doklady…", 166, yb, 160, false, RefusedDocuments);
            btnCancelBatch = Btn(pOverview, "Zrušiť dávku…", 334, yb, 120, false, CancelBatch);
            Btn(pOverview, "Otvoriť logy", 470, yb, 102, false, delegate
            {
                System.Diagnostics.Process.Start("explorer.exe", Paths.LogDir);
            });
            btnDiag = Btn(pOverview, "Diagnostika", 580, yb, 100, false, CollectDiagnostics);

            lblTask = new Label();
            lblTask.AutoSize = false;
            lblTask.AutoEllipsis = true;
            lblTask.SetBounds(28, 392, 560, 20);
            lblTask.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75f);
            pOverview.Controls.Add(lblTask);
            Link(pOverview, "Zastaviť / spustiť automatiku", 600, 392, ToggleAuto);

            infoOverview = new InfoBox();
            infoOverview.SetBounds(28, 418, 724, 72);
            pOverview.Controls.Add(infoOverview);

            // Refresh timer every 10 seconds; it is not started here but by ShowOverview, and GoTo
            // stops it for any wizard step.
            overviewTimer = new System.Windows.Forms.Timer();
            overviewTimer.Interval = 10000;
            overviewTimer.Tick += (s, e) => OverviewTick();
        }

        TextBox Tb(Panel p, string v, int x, int y, int w)
        {
            // Single-line text box used by the advanced settings panel.
            var t = new TextBox();
            t.Text = v;
            t.SetBounds(x, y, w, 26);
            t.Font = new System.Drawing.Font("Segoe UI", 9.75f);
            p.Controls.Add(t);
            return t;
        }

        string Get(string k, string def)
        {
            // Value for the key from saved settings, or def when the key is absent.
            return settings.ContainsKey(k) ? settings[k] : def;
        }

        // ---------- navigácia ----------

        void GoTo(int s)
        {
            // Central page switch; the overview timer runs only while step 4 is shown.
            if (s != 4)
                overviewTimer.Stop();
            step = s;
            PaintChips();
            pStep1.Visible = (s == 1);
            pStep2.Visible = (s == 2);
            pStep3.Visible = (s == 3);
            pOverview.Visible = (s == 4);
            // Back is shown on step 1 only when pairings exist, to return to the overview; on
            // steps 2 and 3 it always shows.
            btnBack.Visible = (s == 1 && pairings.Count > 0) || s == 2 || s == 3;
            btnNext.Visible = (s <= 3);
            if (s == 1)
            {
                pnlAdv.Visible = false;
                RefreshAuth();
                btnNext.Text = "Pokračovať";
            }
            if (s == 2)
            {
                btnNext.Text = "Pokračovať";
                // Next on step 2 reflects the current selection, so returning to a filled list
                // keeps it enabled.
                btnNext.Enabled = lvSubjects.SelectedItems.Count > 0;
            }
            if (s == 3)
            {
                // The button label tells whether step 3 saves changes to an existing pairing or
                // creates a new one and starts the schedule.
                btnNext.Text = editing != null ? "Uložiť zmeny" : "Uložiť a spustiť";
                btnNext.Enabled = true;
                PrepareStep3();
            }
            // Step 4 is delegated to ShowOverview, which sets the step and visibility again and
            // starts the timer.
            if (s == 4)
                ShowOverview();
        }

        void ShowOverview()
        {
            // Sets up the overview page directly without going through GoTo, which is why the
            // constructor can call it.
            step = 4;
            PaintChips();
            pStep1.Visible = false;
            pStep2.Visible = false;
            pStep3.Visible = false;
            pOverview.Visible = true;
            btnBack.Visible = false;
            btnNext.Visible = false;
            // Leaving for the overview ends any edit, so a later Add starts a fresh pairing.
            editing = null;
            // Batches are reloaded before pairings because the pairings' status column counts
            // pending batches from the freshly loaded list.
            RefreshBatches();
            RefreshPairings();
            RefreshTask();
            overviewTimer.Start();
        }

        void OnBack()
        {
            // Back from sign-in returns to the overview; the button is only visible there when
            // pairings exist.
            if (step == 1)
            { ShowOverview(); return; }
            if (step == 2)
            { GoTo(1); return; }
            if (step == 3)
            {
                // During an edit, Back from step 3 returns to the overview rather than to the
                // subject list the edit never used.
                if (editing != null)
                    ShowOverview();
                else
                    GoTo(2);
            }
        }

        void OnNext()
        {
            if (step == 1)
            {
                // Moving on from sign-in requires a stored key or token file; the subject list is
                // loaded right after the page changes.
                if (!IsAuthenticated())
                { infoAuth.Show("Najprv sa prihláste tlačidlom vyššie.", Brand.Warn); return; }
                GoTo(2);
                LoadSubjects();
                return;
            }
            if (step == 2)
            {
                if (lvSubjects.SelectedItems.Count == 0) return;
                // The row's Tag holds the Subject object set in LoadSubjects.
                chosen = (Subject)lvSubjects.SelectedItems[0].Tag;
                GoTo(3);
                return;
            }
            if (step == 3)
                FinishPairing();
        }

        void Status(string text, Color c)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = c;
        }

        // ---------- sieť ----------

        bool IsAuthenticated()
        {
            // Checks only that a key or token file is stored, not that it is still accepted by the
            // server.
            if (chkApiKeyMode.Checked)
                return Vault.HasKey();
            return System.IO.File.Exists(Paths.TokenFile);
        }

        void RefreshAuth()
        {
            bool ok = IsAuthenticated();
            // Message depends on both mode and stored credentials; Next is enabled only when
            // authenticated.
            lblAuthState.Text = chkApiKeyMode.Checked
                ? (ok ? "Režim API kľúč: kľúč je uložený." : "Režim API kľúč: kľúč nie je uložený (rozšírené nastavenia).")
                : (ok ? "Prihlásený. Prihlásenie sa obnovuje automaticky." : "Neprihlásený.");
            lblAuthState.ForeColor = ok ? Brand.Ok : Brand.Muted;
            btnLogin.Enabled = !chkApiKeyMode.Checked;
            btnNext.Enabled = ok;
        }

        void DoLogin()
        {
            infoAuth.Clear();
            // Settings are saved first so the addresses used for discovery are kept even if the
            // login fails.
            SaveSettings();
            try
            {
                btnLogin.Enabled = false;
                Status("Prihlasovanie v prehliadači…", Brand.Muted);
                // Discovery resolves the endpoints from the sign-in page, discovery and API
                // addresses; they are kept in the field for WriteConfig.
                endpoints = OAuth.Discover(txtAuth.Text.Trim(), txtDisc.Text.Trim(), txtApi.Text.Trim());
                // Login reports progress through the status line and its tokens go straight to the
                // vault; on success the flow moves on to loading subjects.
                Vault.SaveTokens(OAuth.Login(endpoints, m => Status(m, Brand.Muted), 300));
                RefreshAuth();
                Status("Prihlásenie úspešné.", Brand.Ok);
                GoTo(2);
                LoadSubjects();
            }
            catch (Exception ex)
            {
                infoAuth.Show("Prihlásenie sa nepodarilo: " + Api.Explain(ex), Brand.Bad);
                Status("", Brand.Muted);
            }
            finally { btnLogin.Enabled = !chkApiKeyMode.Checked; }
        }

        string Bearer()
        {
            // Returns the credential for API calls: the stored key in API key mode, otherwise an
            // access token from the stored tokens.
            if (chkApiKeyMode.Checked)
            {
                string key = Vault.LoadKey();
                // A missing key or login is raised as a 401 ApiException so callers handle it like
                // a server rejection and show it through Api.Explain.
                if (key == null) throw new ApiException(401, "no_key", "", "Chýba API kľúč");
                return key;
            }
            var tok = Vault.LoadTokens();
            if (tok == null) throw new ApiException(401, "no_login", "", "Neprihlásený");
            // EnsureAccessToken gets a usable access token from the stored tokens, reporting
            // progress to the status line.
            return OAuth.EnsureAccessToken(tok, m => Status(m, Brand.Muted));
        }

        string ApiBase()
        {
            // Read from the text box on every call, so edited but unsaved addresses are used by
            // the next request.
            return txtApi.Text.Trim();
        }

        string Prefix()
        {
            return txtPrefix.Text.Trim();
        }

        void LoadSubjects()
        {
            // Clears the list, then fetches subjects; on an empty result or an error the list is
            // hidden so the info box shows instead.
            lvSubjects.Items.Clear();
            infoSubj.Clear();
            lvSubjects.Visible = true;
            // Next stays disabled until an item is selected, which happens below when any subject
            // was loaded.
            btnNext.Enabled = false;
            try
            {
                Status("Načítavam subjekty…", Brand.Muted);
                subjects = Api.Subjects(ApiBase(), Prefix(), Bearer());
                if (subjects.Count == 0)
                {
                    lvSubjects.Visible = false;
                    infoSubj.Show("Váš účet nemá prístup k žiadnemu subjektu vo elnoza.si. Vlastník subjektu vám musí v nastaveniach subjektu prideliť prístup (rola Účtovník alebo vyššia). Potom kliknite na „Načítať znova“.", Brand.Warn);
                    Status("Žiadne subjekty.", Brand.Warn);
                    return;
                }
                foreach (var s in subjects)
                {
                    var it = new ListViewItem(s.Name);
                    it.SubItems.Add(s.Ico);
                    it.SubItems.Add(RoleText(s.Role));
                    it.Tag = s;
                    // Subjects that already have a pairing are greyed and labelled but can still
                    // be chosen; FinishPairing rejects a duplicate unless it is the pairing being
                    // edited.
                    foreach (var w in pairings)
                        if (w.SubjectId == s.Id)
                        { it.ForeColor = Brand.Muted; it.SubItems[0].Text = s.Name + "  (už spárovaný)"; }
                    lvSubjects.Items.Add(it);
                }
                // Selecting the first row fires SelectedIndexChanged, which enables Next.
                if (lvSubjects.Items.Count > 0)
                    lvSubjects.Items[0].Selected = true;
                Status("Subjektov: " + subjects.Count + ". Vyberte jeden a pokračujte.", Brand.Ok);
            }
            catch (Exception ex)
            {
                lvSubjects.Visible = false;
                infoSubj.Show(Api.Explain(ex), Brand.Bad);
                Status("Subjekty sa nepodarilo načítať.", Brand.Bad);
            }
        }

        static string RoleText(string r)
        {
            // Matches role names case-insensitively; null or empty becomes "-", and an unknown
            // role is shown as the server sent it.
            switch ((r ?? "").ToLowerInvariant())
            {
                case "owner": return "Vlastník";
                case "accountant": return "Účtovník";
                case "viewer": return "Prehliadač (len čítanie)";
                case "": return "-";
                default: return r;
            }
        }

        int Minutes()
        {
            // Maps the frequency list index to minutes: 0 → 15, 1 → 30, 2 → 60, 3 → 120; no
            // selection also yields 30.
            switch (cmbFreq.SelectedIndex)
            {
                case 0: return 15;
                case 2: return 60;
                case 3: return 120;
                default: return 30;
            }
        }

        static string FreqText(int m)
        {
            // Short label for a minute value; any value other than 15, 60 or 120, such as 45, is
            // labelled as 30 minutes.
            switch (m)
            {
                case 60: return "každú hodinu";
                case 15: return "každých 15 min";
                case 120: return "každé 2 hodiny";
                default: return "každých 30 min";
            }
        }

        void UpdateSummary()
        {
            // Nothing to summarise until a subject is chosen; the full text also goes to the
            // tooltip because the label may be cut off.
            if (chosen == null) return;
            lblSummary.Text = "Zhrnutie:  " + chosen.Name + "  →  " + importDir
                + ",  " + FreqText(Minutes()) + ",  prílohy: " + (chkAttachments.Checked ? "áno" : "nie")
                + ",  zmenené po prenose: " + (chkIncludeChanged.Checked ? "áno" : "nie") + ".";
            toolTip.SetToolTip(lblSummary, lblSummary.Text);
        }

        // ---------- párovania ----------

        void FinishPairing()
        {
            // Validates step 3 and builds the pairing; a missing subject sends the user back to
            // step 2.
            infoDir.Clear();
            if (chosen == null)
            { GoTo(2); return; }
            if (importDir.Trim().Length == 0)
            { infoDir.Show("Vyberte priečinok pre importné súbory (odkaz Zmeniť…).", Brand.Warn); return; }
            // Folders are compared after Pairing.NormalizeDir and case-insensitively, so two
            // spellings of the same path count as a clash.
            string dir = Pairing.NormalizeDir(importDir);
            foreach (var w in pairings)
                if (!ReferenceEquals(w, editing))
                {
                    if (w.SubjectId == chosen.Id)
                    { infoDir.Show("Subjekt „" + chosen.Name + "“ už je spárovaný. Zmeňte ho v prehľade tlačidlom Upraviť….", Brand.Warn); return; }
                    if (string.Equals(Pairing.NormalizeDir(w.ImportDir), dir, StringComparison.OrdinalIgnoreCase))
                    { infoDir.Show("Priečinok " + importDir.Trim() + " už používa párovanie „" + w.SubjectName + "\u201c. Každý subjekt potrebuje vlastný priečinok – vyberte iný (odkaz Zmeniť…).", Brand.Warn); return; }
                }
            string warning = null;
            try
            {
                // The folder is created now; a failure or missing write access only becomes a
                // warning, and the pairing is still saved.
                System.IO.Directory.CreateDirectory(importDir);
                string user;
                if (!FolderCheck.IsWritable(importDir, out user))
                    warning = "Do priečinka " + importDir + " sa nedá zapisovať (" + user + ").";
            }
            catch (Exception ex) { warning = "Priečinok " + importDir + " sa nepodarilo vytvoriť (" + ex.Message + ")."; }

            // A new Pairing object is always built; when editing, SavePairing swaps it in at the
            // old one's position.
            var p = new Pairing();
            p.SubjectId = chosen.Id;
            p.SubjectName = chosen.Name;
            p.SubjectIco = (chosen.Ico ?? "").Trim();
            p.ImportDir = importDir.Trim();
            p.EveryMinutes = Minutes();
            p.IncludeChanged = chkIncludeChanged.Checked;
            p.Attachments = chkAttachments.Checked;
            SavePairing(p, warning, editing);
        }

        void SavePairing(Pairing pairing, string warning, Pairing replacing)
        {
            // Works on a copy so the in-memory list changes only after the save to disk succeeds.
            var list = new List<Pairing>(pairings);
            // Replaces the edited pairing in place by reference; if it is no longer in the list,
            // the new one is appended.
            int idx = replacing != null ? list.IndexOf(replacing) : -1;
            if (idx >= 0) list[idx] = pairing; else list.Add(pairing);
            try { Pairing.SaveAll(list); }
            catch (Exception ex)
            {
                LogUi("save pairings", ex);
                infoDir.Show("Párovanie sa nepodarilo uložiť (" + ex.Message + "). Skontrolujte prístup k priečinku " + Paths.Home + " a skúste znova.", Brand.Bad);
                return;
            }
            pairings = list;
            // The scheduled task runs at the shortest interval of all pairings.
            int every = MinInterval();
            int registered;
            try
            {
                WriteConfig();
                SaveSettings();
                // A non-zero return from Scheduler.Register is treated as failure and shown as its
                // code; an exception here leaves the saved pairing in place and reports that the
                // scheduler setup failed.
                registered = Scheduler.Register(every);
            }
            catch (Exception ex)
            {
                LogUi("write config / register task", ex);
                ShowOverview();
                infoOverview.Show("Párovanie je uložené, ale konfiguráciu pre automatiku sa nepodarilo zapísať (" + ex.Message + "). Kliknite na „Stiahnuť teraz“ alebo „Zastaviť / spustiť automatiku“.", Brand.Bad);
                return;
            }
            ShowOverview();
            string pre = warning != null ? "⚠ " + warning + " Párovanie je uložené; dávky sa stiahnu, keď bude priečinok dostupný. " : "";
            string extra = "";
            // Extra note when an edit moved the folder while the subject still has pending
            // batches, since those stay in the old folder.
            if (replacing != null && !string.Equals(Pairing.NormalizeDir(replacing.ImportDir), Pairing.NormalizeDir(pairing.ImportDir), StringComparison.OrdinalIgnoreCase)
                && PendingBatch.CountFor(batches, pairing.SubjectId) > 0)
                extra = " Čakajúce dávky subjektu ostávajú v pôvodnom priečinku " + replacing.ImportDir + ".";
            string verb = replacing != null ? "Zmeny párovania uložené" : "Párovanie uložené";
            if (registered == 0)
            {
                // The first-download hint is shown only for a new pairing.
                string first = replacing != null ? "." : ". Prvá dávka sa stiahne do niekoľkých minút; potom ju naimportujte v HELIOS-e a potvrďte tlačidlom Potvrdiť import.";
                infoOverview.Show(pre + verb + " a automatika beží (" + FreqText(every) + ")" + first + extra, warning != null ? Brand.Warn : Brand.Ok);
            }
            else
                infoOverview.Show(pre + verb + ", ale naplánovanú úlohu sa nepodarilo vytvoriť (kód " + registered + "). Spustite konektor ako správca a kliknite na „Zastaviť / spustiť automatiku“." + extra, Brand.Warn);
        }

        void EditPairing()
        {
            // Loads the selected pairing into the step 3 controls and marks it as being edited.
            if (lvPairings.SelectedItems.Count == 0)
            { infoOverview.Show("Vyberte párovanie, ktoré chcete upraviť.", Brand.Warn); return; }
            var p = (Pairing)lvPairings.SelectedItems[0].Tag;
            editing = p;
            // Only ID, name and ID number are rebuilt; no role is needed on step 3.
            chosen = new Subject { Id = p.SubjectId, Name = p.SubjectName, Ico = p.SubjectIco };
            // Marking the subject as already prepared stops PrepareStep3 from overwriting the
            // loaded values with defaults.
            dirPreselectedFor = p.SubjectId;
            importDir = p.ImportDir;
            chkAttachments.Checked = p.Attachments;
            chkIncludeChanged.Checked = p.IncludeChanged;
            // Inverse of Minutes; an interval outside 15/30/60/120 selects 30, so saving the edit
            // stores 30.
            switch (p.EveryMinutes)
            {
                case 15: cmbFreq.SelectedIndex = 0; break;
                case 60: cmbFreq.SelectedIndex = 2; break;
                case 120: cmbFreq.SelectedIndex = 3; break;
                default: cmbFreq.SelectedIndex = 1; break;
            }
            infoDir.Clear();
            GoTo(3);
        }

        int MinInterval()
        {
            // Shortest positive interval across pairings, capped at Pairing.MaxMinutes; for 30 and
            // 120 it returns 30, and with no pairings it returns MaxMinutes.
            int m = Pairing.MaxMinutes;
            foreach (var p in pairings)
                if (p.EveryMinutes > 0 && p.EveryMinutes < m)
                    m = p.EveryMinutes;
            return m;
        }

        /// <summary>
        /// Character limit for the status cell of the pairings list; the full text stays in the row
        /// tooltip.
        /// </summary>
        const int StateCellMax = 45;

        static string PairingState(Pairing p, int pending, out string full, out bool warn)
        {
            // Builds the status cell from the pending count and the pairing's state file: pending
            // text, a lost-response warning, then the last error, pull info or last run time.
            full = "";
            warn = false;
            string pendingText = pending > 0 ? "čaká na import: " + pending : "";
            try
            {
                string path = StatePath(p);
                string last;
                string lost = "";
                // No state file means the pairing has not run yet.
                if (!System.IO.File.Exists(path))
                    last = "zatiaľ nebežalo";
                else
                {
                    var s = Json.Parse(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
                    string err = Json.Str(s, "lastError");
                    string info = Json.Str(s, "lastPullInfo");
                    string lostAt = Json.Str(s, "lostResponseAt");
                    if (lostAt.Length > 0)
                    {
                        DateTime t;
                        // Timestamps are parsed in the invariant culture with round-trip kind and
                        // shown in local time; an unparsable value is shown as stored.
                        string when = DateTime.TryParse(lostAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out t)
                            ? t.ToLocalTime().ToString("dd.MM. HH:mm") : lostAt;
                        lost = "⚠ odpoveď servera sa stratila (" + when + ") – dávka sa dohľadá pri ďalšom behu";
                        warn = true;
                    }
                    // An error wins over the pull info, which wins over a plain OK with the last
                    // run time.
                    if (err.Length > 0) { last = "⚠ " + err; warn = true; }
                    else if (info.Length > 0) last = info;
                    else
                    {
                        DateTime t;
                        last = DateTime.TryParse(Json.Str(s, "lastRun"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out t)
                            ? "OK · " + t.ToLocalTime().ToString("dd.MM. HH:mm") : "OK";
                    }
                }
                var parts = new List<string>();
                if (pendingText.Length > 0) parts.Add(pendingText);
                if (lost.Length > 0) parts.Add(lost);
                parts.Add(last);
                // For example 2 pending, no lost response and last run OK gives "čaká na import: 2
                // · OK · 05.03. 14:10".
                full = string.Join(" · ", parts.ToArray());
                string shown = full;
                // Any warning gets a warning sign in front, even when the warning text is not the
                // first part.
                if (warn && !shown.StartsWith("⚠")) shown = "⚠ " + shown;
                // Text longer than 45 characters is cut to 44 plus an ellipsis, so the cell never
                // exceeds 45.
                return shown.Length <= StateCellMax ? shown : shown.Substring(0, StateCellMax - 1) + "…";
            }
            catch { full = pendingText; return pendingText; }
        }

        static string StatePath(Pairing p)
        {
            // Every character outside letters, digits, underscore and hyphen becomes an
            // underscore, so "ab/c 1" gives pairing_ab_c_1.json in the state directory.
            string id = System.Text.RegularExpressions.Regex.Replace(p.SubjectId ?? "", @"[^A-Za-z0-9_-]", "_");
            return System.IO.Path.Combine(Paths.StateDir, "pairing_" + id + ".json");
        }

        void RefreshPairings()
        {
            // The rows are rebuilt from scratch, so the selection is remembered by subject ID and
            // restored on the matching new row.
            string selected = lvPairings.SelectedItems.Count > 0 ? ((Pairing)lvPairings.SelectedItems[0].Tag).SubjectId : null;
            lvPairings.BeginUpdate();
            lvPairings.Items.Clear();
            foreach (var p in pairings)
            {
                var it = new ListViewItem(p.SubjectName);
                it.SubItems.Add(p.ImportDir);
                it.SubItems.Add(FreqText(p.EveryMinutes));
                string full;
                bool warn;
                // Pending counts come from the batches field, so RefreshBatches must have run
                // first for them to be current.
                string shown = PairingState(p, PendingBatch.CountFor(batches, p.SubjectId), out full, out warn);
                it.SubItems.Add(shown);
                it.ToolTipText = p.ImportDir + "\n" + full;
                // Pairings with any warning are shown in the error colour.
                if (warn)
                    it.ForeColor = Brand.Bad;
                it.Tag = p;
                it.Selected = p.SubjectId == selected;
                lvPairings.Items.Add(it);
            }
            lvPairings.EndUpdate();
        }

        static string UnavailableReasonText(string reason)
        {
            // Readable text for the two known reasons; any other reason is shown unchanged.
            switch (reason)
            {
                case "too_large": return "súbor je väčší, ako server ukladá";
                case "trimmed": return "server súbor už neuchováva, prišlo veľa novších dávok";
                default: return reason;
            }
        }

        static string BatchState(PendingBatch batch, out string full, out Color color)
        {
            color = Brand.Ink;
            // A missing file counts only when the server has not marked the file unavailable.
            bool missing = !batch.FileUnavailable && batch.FileMissing;
            string head;
            // Checks run in priority order: unavailable file, failed download, missing file,
            // reported result, otherwise waiting; the first match sets both the cell text and the
            // colour.
            if (batch.FileUnavailable)
            { head = "⚠ server súbor dávky neponúka – zrušte ju vo elnoza.si"; color = Brand.Bad; }
            else if (!batch.FileOk)
            { head = "⚠ súbor sa nestiahol – skúsi sa znova"; color = Brand.Bad; }
            else if (missing)
            { head = "⚠ súbor chýba – stiahne sa znova"; color = Brand.Warn; }
            else if (batch.ResultStatus.Length > 0)
            { head = "nahlásené odmietnuté: " + batch.ResultErrorCount; color = batch.ResultErrorCount > 0 ? Brand.Warn : Brand.Ok; }
            else
                head = "čaká na import";
            // The tooltip lists the batch number, file, document and attachment counts, missing
            // parts, skip counts and reported result, ending with the status cell text.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Dávka #" + batch.Sequence + " · " + batch.SubjectName);
            sb.AppendLine("Súbor: " + (batch.FilePath.Length > 0 ? batch.FilePath : batch.Filename) + (batch.FileOk ? "" : " (ešte nestiahnutý)"));
            sb.AppendLine("Dokladov: " + batch.Documents + (batch.Attachments > 0 ? " · príloh: " + batch.Attachments + (batch.AttachmentsOk ? "" : " (ešte nestiahnuté)") : ""));
            if (!batch.DocumentsOk)
                sb.AppendLine("Zoznam dokladov sa ešte nestiahol.");
            if (batch.FileUnavailable)
                sb.AppendLine("Server dávku eviduje, ale jej súbor neposkytuje"
                              + (batch.FileUnavailableReason.Length > 0 ? " (" + UnavailableReasonText(batch.FileUnavailableReason) + ")" : "")
                              + ". Dávku zrušte (tu alebo v histórii prenosov vo elnoza.si) a preneste kratšie obdobie.");
            if (missing)
                sb.AppendLine("Súbor " + batch.FilePath + " v priečinku nie je; konektor ho pri ďalšom behu stiahne znova. Ak ste ho už naimportovali a HELIOS ho presunul, dávku môžete potvrdiť.");
            if (batch.SkippedCount > 0 || batch.ChangedCount > 0 || batch.MissingCount > 0)
                sb.AppendLine("Preskočené: " + batch.SkippedCount + " · zmenené po prenose: " + batch.ChangedCount + " · chýbajúce prenesené: " + batch.MissingCount);
            if (batch.ResultStatus.Length > 0)
                sb.AppendLine("Výsledok nahlásený (" + batch.ResultStatus + "): " + batch.ResultErrorCount + " odmietnutých");
            sb.Append(head);
            full = sb.ToString();
            return head;
        }

        void RefreshBatches()
        {
            // Selection is remembered by batch ID because the records are loaded anew from disk.
            string selected = lvBatches.SelectedItems.Count > 0 ? ((PendingBatch)lvBatches.SelectedItems[0].Tag).BatchId : null;
            // The field is replaced here, so every caller of this method also refreshes the data
            // RefreshPairings counts from.
            batches = PendingBatch.LoadAll();
            lvBatches.BeginUpdate();
            lvBatches.Items.Clear();
            foreach (var b in batches)
            {
                var it = new ListViewItem(b.SubjectName);
                it.SubItems.Add(b.Filename);
                it.SubItems.Add(b.Documents.ToString());
                it.SubItems.Add(b.DownloadedAt != null ? b.DownloadedAt.Value.ToString("dd.MM. HH:mm") : "-");
                string full;
                Color color;
                it.SubItems.Add(BatchState(b, out full, out color));
                it.ToolTipText = full;
                it.ForeColor = color;
                it.Tag = b;
                it.Selected = b.BatchId == selected;
                lvBatches.Items.Add(it);
            }
            lvBatches.EndUpdate();
            // Button states are re-evaluated because rebuilding the rows may drop the selection.
            UpdateBatchButtons();
        }

        void UpdateBatchButtons()
        {
            // Batch actions need a selected row and are off while a pull runs in the background.
            bool has = lvBatches.SelectedItems.Count > 0 && !busy;
            btnConfirm.Enabled = has;
            btnRefused.Enabled = has;
            btnCancelBatch.Enabled = has;
        }

        PendingBatch SelectedBatch()
        {
            // Returns the selected batch, or shows a hint and returns null so callers can just
            // stop.
            if (lvBatches.SelectedItems.Count == 0)
            { infoOverview.Show("Vyberte dávku v zozname „Dávky čakajúce na potvrdenie importu“.", Brand.Warn); return null; }
            return (PendingBatch)lvBatches.SelectedItems[0].Tag;
        }

        void ConfirmBatch()
        {
            var batch = SelectedBatch();
            if (batch == null) return;
            // A batch whose file the server does not offer or that has not downloaded yet cannot
            // be confirmed, and the user is told why.
            if (batch.FileUnavailable)
            { infoOverview.Show("Server elnoza.si súbor dávky #" + batch.Sequence + " neposkytuje, nie je čo importovať. Dávku zrušte tlačidlom Zrušiť dávku… a preneste kratšie obdobie.", Brand.Warn); return; }
            if (!batch.FileOk)
            { infoOverview.Show("Súbor dávky #" + batch.Sequence + " sa ešte nestiahol – nie je čo importovať. Počkajte na ďalší beh alebo kliknite na „Stiahnuť teraz“.", Brand.Warn); return; }
            // The yes/no/cancel question is asked only when no result has been reported yet; after
            // a refused-documents report, confirmation goes straight to the server.
            if (batch.ResultStatus.Length == 0)
            {
                var ans = MessageBox.Show(this,
                    "Prijal HELIOS všetky doklady tejto dávky?\n\nDávka #" + batch.Sequence + " (" + batch.SubjectName + ", " + batch.Documents + " dokladov)\n\n"
                    + "Áno – potvrdiť import.\nNie – najprv označiť doklady, ktoré HELIOS odmietol.\nZrušiť – nič nerobiť.",
                    "Potvrdiť import", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                // "No" switches to reporting refused documents; "Cancel" or closing the box does
                // nothing.
                if (ans == DialogResult.No) { ReportRefused(batch); return; }
                if (ans != DialogResult.Yes) return;
            }
            try
            {
                Status("Potvrdzujem dávku #" + batch.Sequence + "…", Brand.Muted);
                // The server is confirmed first; if that fails, HandleBatchError decides whether
                // the local record is dropped, closed or kept.
                Api.ConfirmBatch(ApiBase(), Prefix(), Bearer(), batch.SubjectId, batch.BatchId);
            }
            catch (Exception ex) { Status("", Brand.Muted); HandleBatchError(batch, ex, "potvrdiť"); return; }
            Status("", Brand.Muted);
            string ok = "Dávka #" + batch.Sequence + " (" + batch.SubjectName + ", " + batch.Documents + " dokladov) je potvrdená ako naimportovaná do HELIOS-u.";
            try
            {
                // After the server accepted, the local record is moved to the closed ones; if that
                // fails the success is still shown with a hint to confirm again.
                batch.MoveToDone("confirmed");
                infoOverview.Show(ok, Brand.Ok);
            }
            catch (Exception ex)
            {
                LogUi("move confirmed batch", ex);
                infoOverview.Show(ok + " Záznam dávky sa však nepodarilo presunúť medzi uzavreté (" + ex.Message + ") – kliknite na Potvrdiť import znova.", Brand.Warn);
            }
            RefreshAfterBatchChange();
        }

        void RefreshAfterBatchChange()
        {
            // Refresh errors after a batch action are only logged so they do not hide the result
            // message.
            try { RefreshBatches(); RefreshPairings(); }
            catch (Exception ex) { LogUi("refresh batches", ex); }
        }

        void RefusedDocuments()
        {
            var batch = SelectedBatch();
            if (batch != null)
                ReportRefused(batch);
        }

        void ReportRefused(PendingBatch batch)
        {
            // Reporting needs both the batch file and its document list on disk; otherwise the
            // user is told which part is missing.
            if (batch.FileUnavailable)
            { infoOverview.Show("Dávka #" + batch.Sequence + " sa nedá naimportovať – server elnoza.si jej súbor neposkytuje. Dávku zrušte tlačidlom Zrušiť dávku….", Brand.Warn); return; }
            if (!batch.FileOk || !batch.DocumentsOk)
            { infoOverview.Show("Dávka #" + batch.Sequence + " ešte nie je celá stiahnutá (" + (batch.FileOk ? "zoznam dokladov" : "súbor") + " chýba), preto sa odmietnuté doklady zatiaľ nedajú nahlásiť. Počkajte na ďalší beh alebo kliknite na „Stiahnuť teraz“.", Brand.Warn); return; }
            // These locals are written by the dialog's callback and read after ShowDialog returns
            // to build the final message.
            ApiException stale = null;
            string localError = null;
            bool closedMeanwhile = false;
            long ignored = 0;
            // −1 means the server did not report an error count, so the comparison below is
            // skipped.
            long errors = -1;
            // Callback that posts the refused list to the server, reads the status, ignored and
            // error counts from its "result" object and stores the result on the batch; it returns
            // error text for the dialog, or null when done. A 404 or 409 is kept in stale and
            // handled after the dialog closes.
            var dlg = new RefusedDocumentsDialog(batch, delegate (List<Api.RefusedDocument> refused)
            {
                string status = "";
                try
                {
                    var outcome = Api.PostBatchResult(ApiBase(), Prefix(), Bearer(), batch.SubjectId, batch.BatchId, refused);
                    object result;
                    if (outcome.TryGetValue("result", out result))
                    {
                        var r = result as Dictionary<string, object>;
                        if (r != null)
                        {
                            status = Json.Str(r, "status");
                            ignored = Json.Num(r, "ignored", 0);
                            errors = Json.Num(r, "error", -1);
                        }
                    }
                }
                catch (ApiException ex) when (ex.Status == 404 || ex.Status == 409)
                { stale = ex; return Api.ExplainBatch(ex) + " Zavrite dialóg."; }
                catch (Exception ex)
                {
                    LogUi("post batch result", ex);
                    return "Odoslanie zlyhalo: " + Api.ExplainBatch(ex);
                }
                // Without a server status, none refused counts as "ok" and any refused as
                // "partial".
                if (status.Length == 0) status = refused.Count == 0 ? "ok" : "partial";
                // A batch record that disappeared locally meanwhile is noted separately; other
                // local write errors are kept to add to the message.
                try { batch.SetResult(status, refused.Count); }
                catch (BatchRecordGoneException) { closedMeanwhile = true; }
                catch (Exception ex) { LogUi("set batch result", ex); localError = ex.Message; }
                return null;
            });
            DialogResult dialogResult;
            try
            {
                dialogResult = dlg.ShowDialog(this);
                // A stale batch is handled first, whatever the dialog returned.
                if (stale != null)
                { HandleBatchError(batch, stale, "nahlásiť"); return; }
                if (dialogResult != DialogResult.OK)
                    return;
                RefreshAfterBatchChange();
                string msg;
                Color col;
                if (dlg.RefusedCount > 0)
                {
                    msg = "Výsledok dávky #" + batch.Sequence + " nahlásený: " + dlg.RefusedCount + " odmietnutých dokladov sa vrátilo účtovníkovi vo elnoza.si. Dávka ostáva v zozname – po importe ostatných dokladov ju potvrďte tlačidlom Potvrdiť import.";
                    col = Brand.Warn;
                    // Warns when the server set some refused documents aside: either it reports
                    // them as ignored, or fewer errors than were sent.
                    if (ignored > 0 || (errors >= 0 && errors < dlg.RefusedCount))
                    {
                        // For example ignored 0, errors 3 and 5 refused gives 5 − 3 = 2 not
                        // accepted; a reported ignored count of 2 is used as is.
                        long gone = ignored > 0 ? ignored : dlg.RefusedCount - errors;
                        msg += " Pozor: server " + gone + " z nich neprijal – tieto doklady už táto dávka nenesie (boli prenesené v novšej dávke alebo uvoľnené). Ich stav overte v paneli Účtovanie vo elnoza.si.";
                    }
                }
                else
                {
                    msg = "Nahlásené: HELIOS prijal všetky doklady dávky #" + batch.Sequence + ". Dávku uzavrite tlačidlom Potvrdiť import.";
                    col = Brand.Ok;
                }
                // A record closed meanwhile replaces the whole message; otherwise a local write
                // error is appended.
                if (closedMeanwhile)
                {
                    msg = "Výsledok dávky #" + batch.Sequence + " je nahlásený vo elnoza.si (odmietnutých: " + dlg.RefusedCount + "), ale dávku medzitým konektor uzavrel (potvrdená alebo zrušená), preto už v zozname nie je.";
                    col = Brand.Warn;
                }
                else if (localError != null)
                {
                    msg += " Výsledok sa však nepodarilo zapísať do záznamu dávky v tomto počítači (" + localError + ").";
                    col = Brand.Warn;
                }
                infoOverview.Show(msg, col);
            }
            finally { if (dlg != null) dlg.Dispose(); }
        }

        void CancelBatch()
        {
            var batch = SelectedBatch();
            if (batch == null) return;
            // The rename warning is worded only for a batch whose file was downloaded and is
            // offered by the server.
            bool onDisk = batch.FileOk && !batch.FileUnavailable;
            string msg = "Zrušiť dávku #" + batch.Sequence + " (" + batch.SubjectName + ", " + batch.Documents + " dokladov)?\n\n"
                         + "Doklady sa vo elnoza.si uvoľnia a prídu v ďalšej dávke, ak stále patria do prenosu.";
            msg += onDisk
                ? "\n\nSúbor " + batch.Filename + " už NEIMPORTUJTE do HELIOS-u – konektor ho premenuje na "
                  + BatchFiles.StemOf(batch.Filename) + ".ZRUSENE a vedľa neho zapíše poznámku " + BatchFiles.StemOf(batch.Filename) + ".CANCELLED.txt."
                : "\n\nSúbor tejto dávky sa do priečinka nestiahol a už sa ani nestiahne.";
            // The question defaults to "No", so pressing Enter does not cancel the batch.
            if (MessageBox.Show(this, msg, "Zrušiť dávku", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            try
            {
                Status("Ruším dávku #" + batch.Sequence + "…", Brand.Muted);
                // The server is told first; only after it accepts is the local file retired and
                // the record moved to the closed ones.
                Api.CancelBatch(ApiBase(), Prefix(), Bearer(), batch.SubjectId, batch.BatchId);
            }
            catch (Exception ex) { Status("", Brand.Muted); HandleBatchError(batch, ex, "zrušiť"); return; }
            Status("", Brand.Muted);
            // Retire is called with false here; HandleBatchError uses true when the server no
            // longer knows the batch.
            var retired = BatchFiles.Retire(batch, false);
            string done = "Dávka #" + batch.Sequence + " (" + batch.SubjectName + ") je zrušená. Doklady prídu v ďalšej dávke, ak stále patria do prenosu."
                          + RetiredText(batch, retired);
            // Any retire error turns the message into a warning.
            Color doneColor = retired.Error.Length > 0 ? Brand.Warn : Brand.Muted;
            try { batch.MoveToDone("cancelled"); }
            catch (Exception ex)
            {
                LogUi("move cancelled batch", ex);
                done += " Záznam dávky sa však nepodarilo presunúť medzi uzavreté (" + ex.Message + ") – kliknite na Zrušiť dávku… znova.";
                doneColor = Brand.Warn;
            }
            infoOverview.Show(done, doneColor);
            RefreshAfterBatchChange();
        }

        string RetiredText(PendingBatch batch, BatchFiles.RetireOutcome retired)
        {
            // Retire errors are logged, then turned into a sentence about the batch file for the
            // user.
            if (retired.Error.Length > 0) LogUi("retire batch file", new System.IO.IOException(retired.Error));
            // No file found is silent when no file was expected, that is when the download failed
            // or the server did not offer it.
            if (!retired.HadFile)
                return (!batch.FileOk || batch.FileUnavailable) ? "" : " Súbor " + batch.Filename + " v priečinku nie je; ak ho nájdete inde, neimportujte ho.";
            if (retired.Renamed)
                return " Súbor " + batch.Filename + " je premenovaný na " + retired.RenamedTo + " (poznámka " + BatchFiles.StemOf(batch.Filename) + ".CANCELLED.txt) – neimportujte ho." + (retired.Error.Length > 0 ? " (" + retired.Error + ")" : "");
            // The file was there but could not be renamed, so the user is warned not to import it.
            return " ⚠ Súbor " + batch.Filename + " NEIMPORTUJTE – " + retired.Error + ".";
        }

        void HandleBatchError(PendingBatch batch, Exception ex, string verb)
        {
            // Maps server answers about a batch to local clean-up: unknown batch, already
            // cancelled or confirmed, or a plain failure.
            LogUi("batch " + verb, ex);
            // When the server does not know the batch, its file is retired and the local record
            // deleted outright.
            if (Api.IsBatchNotFound(ex))
            {
                var retired = BatchFiles.Retire(batch, true);
                string gone = "Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): " + Api.ExplainBatch(ex) + " Záznam bol odstránený zo zoznamu." + RetiredText(batch, retired);
                try { batch.Delete(); }
                catch (Exception dex) { LogUi("delete pending batch", dex); gone += " Záznam sa však nepodarilo zmazať (" + dex.Message + ")."; }
                infoOverview.Show(gone, Brand.Warn);
                RefreshAfterBatchChange();
                return;
            }
            // When the server already closed the batch, the record is moved to the closed ones
            // under the matching state; the file is retired only for cancellation.
            if (Api.IsBatchCancelled(ex) || Api.IsBatchConfirmed(ex))
            {
                bool cancelled = Api.IsBatchCancelled(ex);
                string done = "Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): " + Api.ExplainBatch(ex);
                if (cancelled)
                    done += " Doklady prídu v ďalšej dávke, ak stále patria do prenosu." + RetiredText(batch, BatchFiles.Retire(batch, false));
                try { batch.MoveToDone(cancelled ? "cancelled" : "confirmed"); done += " Záznam dávky bol presunutý medzi uzavreté."; }
                catch (Exception dex) { LogUi("move pending batch", dex); done += " Záznam dávky sa nepodarilo presunúť medzi uzavreté (" + dex.Message + ")."; }
                infoOverview.Show(done, Brand.Warn);
                RefreshAfterBatchChange();
                return;
            }
            var apiEx = ex as ApiException;
            // For any other 404 the record is kept, and the message says so.
            string keep = apiEx != null && apiEx.Status == 404 ? " Záznam dávky ostáva v zozname." : "";
            infoOverview.Show("Dávku #" + batch.Sequence + " sa nepodarilo " + verb + ": " + Api.ExplainBatch(ex) + keep, Brand.Bad);
        }

        void OpenFolder()
        {
            // Uses the selected pairing, or the only one when exactly one exists.
            Pairing target = null;
            if (lvPairings.SelectedItems.Count > 0)
                target = (Pairing)lvPairings.SelectedItems[0].Tag;
            else if (pairings.Count == 1)
                target = pairings[0];
            if (target == null)
            { infoOverview.Show("Vyberte párovanie v zozname, jeho priečinok sa otvorí v Prieskumníkovi.", Brand.Warn); return; }
            if (!System.IO.Directory.Exists(target.ImportDir))
            { infoOverview.Show("Priečinok " + target.ImportDir + " zatiaľ neexistuje – vytvorí ho prvý prenos.", Brand.Warn); return; }
            // The path is quoted so folders with spaces open correctly.
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + target.ImportDir + "\""); }
            catch (Exception ex) { LogUi("open folder", ex); infoOverview.Show("Priečinok sa nepodarilo otvoriť: " + ex.Message, Brand.Bad); }
        }

        void RefreshTask(bool quick = false)
        {
            // A quick refresh queries the scheduler at most once a minute; with the 10-second
            // timer that is about every sixth tick, while other callers always query.
            if (!quick || (DateTime.Now - taskCheckedAt).TotalSeconds >= 60)
            {
                taskExists = Scheduler.Exists();
                taskUser = taskExists ? Scheduler.Principal(out taskLogon) : "";
                taskCheckedAt = DateTime.Now;
            }
            string text = taskExists ? "●  Automatika beží" : "○  Automatika je zastavená";
            if (taskExists && taskUser.Length > 0)
            {
                // An interactive-token logon runs only while that user is signed in, and the text
                // says so.
                text += taskLogon == "InteractiveToken"
                    ? " (kým je prihlásený " + taskUser + ")"
                    : " (účet " + taskUser + ")";
                string me = Environment.UserDomainName + "\\" + Environment.UserName;
                // Warns when the task belongs to a different account name than the one running
                // this window.
                if (!SameAccount(taskUser, me))
                    text += " ⚠ konektor teraz beží ako " + Environment.UserName + ", úloha patrí inému účtu";
            }
            lblTask.Text = text;
            toolTip.SetToolTip(lblTask, text);
            lblTask.ForeColor = taskExists ? Brand.Ok : Brand.Muted;
        }

        static bool SameAccount(string a, string b)
        {
            string pa = a.Substring(a.LastIndexOf('\\') + 1);
            string pb = b.Substring(b.LastIndexOf('\\') + 1);
            return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
        }

        string PullSummary(out bool hasError)
        {
            // Collects each pairing's last pull info and error from its state file, one line per
            // subject; pairings without a state file are skipped.
            hasError = false;
            var lines = new List<string>();
            foreach (var p in pairings)
            {
                try
                {
                    string path = StatePath(p);
                    if (!System.IO.File.Exists(path))
                        continue;
                    var s = Json.Parse(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
                    string info = Json.Str(s, "lastPullInfo");
                    string err = Json.Str(s, "lastError");
                    hasError = hasError || err.Length > 0;
                    // Info and error go on separate lines, for example "3 dávky" plus error
                    // "timeout" gives "3 dávky\n⚠ timeout"; an error alone gives just the warning
                    // line.
                    string line = info + (err.Length > 0 ? (info.Length > 0 ? "\n" : "") + "⚠ " + err : "");
                    if (line.Length > 0)
                        lines.Add(p.SubjectName + ": " + line);
                }
                catch (Exception ex) { LogUi("pull summary", ex); }
            }
            return string.Join("\n", lines.ToArray());
        }

        void ToggleAuto()
        {
            try
            {
                // An existing task is removed; otherwise config is written and a task registered
                // at the shortest interval.
                if (Scheduler.Exists())
                {
                    Scheduler.Unregister();
                    infoOverview.Show("Automatika zastavená. Dávky sa už nebudú sťahovať, kým ju znova nespustíte.", Brand.Muted);
                }
                else
                {
                    // Starting is allowed with no pairings only while some pending batch is still
                    // incomplete.
                    if (pairings.Count == 0 && !PendingBatch.AnyIncomplete(batches))
                    { infoOverview.Show("Najprv pridajte aspoň jedno párovanie.", Brand.Warn); return; }
                    WriteConfig();
                    int every = MinInterval();
                    int code = Scheduler.Register(every);
                    infoOverview.Show(code == 0 ? "Automatika spustená (" + FreqText(every) + ")." : "Úlohu sa nepodarilo vytvoriť (kód " + code + "). Skúste spustiť ako správca.", code == 0 ? Brand.Ok : Brand.Warn);
                }
            }
            catch (Exception ex) { LogUi("toggle auto", ex); infoOverview.Show("Automatiku sa nepodarilo prepnúť: " + ex.Message, Brand.Bad); }
            RefreshTask();
        }

        void PullNow()
        {
            // Only one manual pull at a time.
            if (busy) return;
            // Pending batches are reloaded from disk here rather than taken from the field, so
            // incompleteness is judged on current data.
            bool incomplete = PendingBatch.AnyIncomplete(PendingBatch.LoadAll());
            if (pairings.Count == 0 && !incomplete)
            { infoOverview.Show("Najprv pridajte aspoň jedno párovanie.", Brand.Warn); return; }
            try
            {
                // Config and settings are written before the run so the pull uses the addresses
                // and pairings shown now.
                WriteConfig();
                SaveSettings();
            }
            catch (Exception ex) { LogUi("write config", ex); infoOverview.Show("Konfiguráciu sa nepodarilo zapísať: " + ex.Message, Brand.Bad); return; }
            // Set before the thread starts, so the tick and batch buttons stay quiet until
            // PullFinished clears it.
            busy = true;
            btnPull.Enabled = false;
            UpdateBatchButtons();
            infoOverview.Show(pairings.Count > 0
                ? "Sťahujem dávky pre " + pairings.Count + " párovaní… Nové dávky sa objavia v zozname čakajúcich na potvrdenie."
                : "Dokončujem sťahovanie čakajúcich dávok…", Brand.Muted);
            var th = new System.Threading.Thread(delegate ()
            {
                int code;
                Exception error = null;
                // An exception from the run is reported as code −2 together with the exception.
                try { code = Program.RunBridgeOnce(true); }
                catch (Exception ex) { code = -2; error = ex; }
                try
                {
                    // Results are handed to the UI thread only while the form still exists; an
                    // exception from a form closing meanwhile is ignored.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)(() => PullFinished(code, error)));
                }
                catch { }
            });
            // As a background thread it does not keep the process alive once the window closes.
            th.IsBackground = true;
            th.Start();
        }

        void PullFinished(int code, Exception error)
        {
            // busy is cleared before the disposed check so the flag never stays set.
            busy = false;
            if (IsDisposed) return;
            btnPull.Enabled = true;
            try
            {
                RefreshBatches();
                RefreshPairings();
                RefreshTask();
            }
            catch (Exception ex) { LogUi("refresh after pull", ex); }
            // An exception from the run is shown as a start failure and skips the summary.
            if (error != null)
            {
                LogUi("pull", error);
                infoOverview.Show("Prenos sa nepodarilo spustiť: " + error.Message + " Podrobnosti sú v logoch.", Brand.Bad);
                return;
            }
            bool hasError;
            string sum = PullSummary(out hasError);
            // Exit code 0 with an error in a state file counts as finished with a warning; any
            // other code is a failure.
            string head = code == 0
                ? (hasError ? "Prenos dokončený, párovanie hlási chybu:\n" : "Prenos dokončený bez chýb.\n")
                : "Prenos skončil s chybou (kód " + code + ").\n";
            string body = sum.Length > 0 ? sum : "Podrobnosti sú v logoch (tlačidlo Otvoriť logy).";
            infoOverview.Show(head + body, code != 0 ? Brand.Bad : (hasError ? Brand.Warn : Brand.Ok));
        }

        void CollectDiagnostics()
        {
            // One collection at a time; the button stays disabled and closing is blocked until
            // DiagnosticsFinished runs.
            if (diagnosing)
                return;
            diagnosing = true;
            btnDiag.Enabled = false;
            infoOverview.Show("Zbieram diagnostiku…", Brand.Muted);
            System.Threading.Tasks.Task.Run(delegate
            {
                string zip = null;
                Exception error = null;
                // Collection runs on a pool thread and only the resulting file path or exception
                // comes back to the UI thread.
                try { zip = Diagnostics.Collect(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)(() => DiagnosticsFinished(zip, error)));
                }
                catch { }
            });
        }

        void DiagnosticsFinished(string zip, Exception error)
        {
            // The flag is cleared first so the form can close even if it was disposed meanwhile.
            diagnosing = false;
            if (IsDisposed) return;
            btnDiag.Enabled = true;
            if (error != null)
            {
                LogUi("diagnostics", error);
                infoOverview.Show("Diagnostiku sa nepodarilo vytvoriť: " + error.Message + " Podrobnosti sú v logoch.", Brand.Bad);
                return;
            }
            infoOverview.Show("Diagnostika je uložená: " + zip + " – tento súbor pošlite podpore elnoza.si.", Brand.Ok);
            // Opens Explorer with the created archive selected.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zip + "\""); }
            catch (Exception ex) { LogUi("open diagnostics", ex); }
        }

        void OverviewTick()
        {
            // Skips while a pull runs or when the overview is not shown.
            if (busy || step != 4) return;
            try { RefreshTask(true); RefreshBatches(); RefreshPairings(); }
            catch (Exception ex) { LogUi("overview tick", ex); }
        }

        static void LogUi(string what, Exception ex)
        {
            try
            {
                // One log file per day named gui_ plus the date, for example gui_20240115.log; any
                // failure while writing is swallowed so logging never breaks the UI.
                string f = System.IO.Path.Combine(Paths.LogDir, "gui_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                System.IO.File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what + ": " + (ex == null ? null : ex.ToString()) + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        void WriteConfig()
        {
            // The token endpoint comes from this session's discovery, else from the stored tokens,
            // else an empty string.
            ConfigWriter.Write(ApiBase(), Prefix(), Mode(), endpoints != null ? endpoints.Token : TokenEndpointFromStore(),
                OAuth.ClientId, KeepFiles, pairings);
        }

        const int KeepFiles = 20;

        string Mode()
        {
            return chkApiKeyMode.Checked ? "apikey" : "oauth";
        }

        string TokenEndpointFromStore()
        {
            // Returns "token_endpoint" from the stored tokens, or an empty string when none are
            // stored.
            var tok = Vault.LoadTokens();
            return tok != null ? Json.Str(tok, "token_endpoint") : "";
        }

        // Ak naplánovaná úloha spúšťa iný program, zaregistruje sa znova na tento.
        void AdoptScheduledTask()
        {
            string command = Scheduler.CurrentCommand();
            string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Nothing to do when no command is reported or it already points to this executable;
            // comparison ignores case.
            if (command == null || string.Equals(command, me, StringComparison.OrdinalIgnoreCase))
                return;
            // Re-registers at the current shortest interval and reports only success.
            if (Scheduler.Register(MinInterval()) == 0)
                Status("Naplánovaná úloha odteraz spúšťa tento program: " + me, Brand.Ok);
        }

        void RemovePairing()
        {
            if (lvPairings.SelectedItems.Count == 0)
            { infoOverview.Show("Vyberte párovanie v zozname.", Brand.Warn); return; }
            var p = (Pairing)lvPairings.SelectedItems[0].Tag;
            // Open batches are read from disk to warn about them and to decide below whether the
            // task must keep running.
            var openBatches = PendingBatch.LoadAll();
            int openCount = PendingBatch.CountFor(openBatches, p.SubjectId);
            if (openCount > 0)
            {
                string confirm = "Subjekt „" + p.SubjectName + "“ má " + openCount + " " + (openCount == 1 ? "dávku čakajúcu" : "dávky čakajúce")
                    + " na potvrdenie importu.\n\n"
                    + "Po odstránení párovania ostanú v zozname, kým ich nepotvrdíte alebo nezrušíte; "
                    + "nové dávky sa pre subjekt sťahovať nebudú. Odstrániť párovanie?";
                // With pending batches the removal needs confirmation, defaulting to "No".
                if (MessageBox.Show(this, confirm, "Odstrániť párovanie", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            var list = new List<Pairing>(pairings);
            list.Remove(p);
            // Saved to disk before the in-memory list changes, as in SavePairing.
            try { Pairing.SaveAll(list); }
            catch (Exception ex)
            {
                LogUi("remove pairing", ex);
                infoOverview.Show("Párovanie sa nepodarilo odstrániť: " + ex.Message, Brand.Bad);
                return;
            }
            pairings = list;

            string info = "Párovanie odstránené: " + p.SubjectName + ". Súbory v " + p.ImportDir + " ostávajú."
                          + (openCount > 0 ? " Čakajúce dávky subjektu (" + openCount + ") ostávajú v zozname, kým ich nepotvrdíte alebo nezrušíte." : "");
            Color infoColor = Brand.Muted;
            try
            {
                WriteConfig();
                // Removing the last pairing stops the task unless some pending batch is still
                // incomplete and needs it to finish downloading.
                if (pairings.Count == 0)
                {
                    if (PendingBatch.AnyIncomplete(openBatches))
                        info += " Automatika ostáva zapnutá, kým sa nestiahnu nedokončené dávky.";
                    else
                        Scheduler.Unregister();
                }
            }
            catch (Exception ex)
            {
                LogUi("remove pairing config", ex);
                info += " Konfiguráciu pre automatiku sa nepodarilo aktualizovať (" + ex.Message + ").";
                infoColor = Brand.Warn;
            }
            infoOverview.Show(info, infoColor);
            // Batches first, then pairings, then the task state, so the pending counts and
            // automation line match the new list.
            RefreshBatches();
            RefreshPairings();
            RefreshTask();
        }

        void SaveSettings()
        {
            // Stores the current text box values and mode; Get reads them back on the next start.
            settings["Api"] = ApiBase();
            settings["Auth"] = txtAuth.Text.Trim();
            settings["Disc"] = txtDisc.Text.Trim();
            settings["Prefix"] = Prefix();
            settings["Mode"] = Mode();
            Settings.Save(settings);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is refused while diagnostics are running so the collection can finish.
            if (diagnosing)
            {
                infoOverview.Show("Zbieram diagnostiku, počkajte na jej dokončenie a zavrite okno znova.", Brand.Warn);
                e.Cancel = true;
                return;
            }
            overviewTimer.Stop();
            // Settings are saved on close; a failure here must not stop the window from closing.
            try { SaveSettings(); } catch { }
            base.OnFormClosing(e);
        }
    }
}
