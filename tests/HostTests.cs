/*
 * Drives MainForm through reflection against a running portal server process and checks what it
 * leaves on disk: the pairings, the engine config, the scheduled task definition in the
 * SCHTASKS_DIR folder, and the lines in the explorer log. Each test opens the window with Open
 * from the base class, which first saves settings, an API key and any pairings, so the form starts
 * on the overview when pairings exist. Private fields and methods are reached by name with Get and
 * Call, so renaming a MainForm member breaks these tests when they run, not when they compile.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EvsaTia.Tests
{
    // Automation (schtasks.exe stand-in), the overview's folder actions and diagnostics (explorer.exe stand-in).
    public class HostTests : WithPortal
    {
        /// <summary>
        /// Reads MellaTia.xml from the folder named by SCHTASKS_DIR, which the Fresh constructor
        /// points at a folder inside this test's Root; File.ReadAllText throws if no task file has
        /// been written there yet.
        /// </summary>
        static string Task() { return File.ReadAllText(Path.Combine(System.Environment.GetEnvironmentVariable("SCHTASKS_DIR"), "MellaTia.xml")); }

        /// <summary>
        /// Completes step 3 for one subject: sets the private chosen subject, jumps to step 3,
        /// points importDir at Root/import/&lt;folderOf, or id if folderOf is null&gt;, picks a
        /// frequency index and presses Next. folderOf lets a test give a new subject another
        /// subject's folder, as the duplicate-folder check does.
        /// </summary>
        void SaveStep3(MainForm form, string id, string name, int freqIndex, string folderOf = null)
        {
            var f = typeof(MainForm).GetField("chosen", BindingFlags.NonPublic | BindingFlags.Instance);
            f.SetValue(form, new Subject { Id = id, Name = name, Ico = "123" });
            Call(form, "GoTo", 3);
            var link = Get<LinkLabel>(form, "lnkChangeDir");   // "Zmeniť…" lies after the path, above its label
            // Hit-tests the centre of the change-folder link inside pStep3, so a layout change
            // that puts another control over the link fails here.
            Assert.Same(link, Get<Panel>(form, "pStep3").GetChildAtPoint(new System.Drawing.Point(link.Left + link.Width / 2, link.Top + link.Height / 2)));
            // The folder need not exist yet; the first test checks afterwards that saving created
            // it.
            typeof(MainForm).GetField("importDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Path.Combine(Root, "import", folderOf ?? id));
            Get<ComboBox>(form, "cmbFreq").SelectedIndex = freqIndex;
            Call(form, "OnNext");
        }

        /// <summary>
        /// Two saves with different frequency indexes must leave a single task whose interval is
        /// the shorter one, 15 minutes, and which runs this test's MainForm assembly with /run. The
        /// config file must hold sub-202's folder in single quotes, and both overview texts must
        /// report the running state.
        /// </summary>
        [Fact]
        public void SaveAndStartPairsRegistersTaskForShortestInterval()
        {
            using (var form = Open(portal))
            {
                SaveStep3(form, "sub-101", "Kaviareň", 1);
                SaveStep3(form, "sub-202", "Stolárstvo", 0);
                Assert.Equal(2, Pairing.LoadAll().Count);
                Assert.Contains("ImportDir = '" + Path.Combine(Root, "import", "sub-202") + "'", File.ReadAllText(Paths.Config));
                Assert.Contains("<Interval>PT15M</Interval>", Task());
                Assert.Contains("<Command>" + typeof(MainForm).Assembly.Location + "</Command><Arguments>/run</Arguments>", Task());
                Assert.Contains("automatika beží (každých 15 min)", Get<InfoBox>(form, "infoOverview").Text);
                Assert.StartsWith("●  Automatika beží", Get<Label>(form, "lblTask").Text);
                Assert.True(Directory.Exists(Path.Combine(Root, "import", "sub-202")));

                // The same folder for another subject is refused.
                SaveStep3(form, "x", "X", 1, "sub-101");
                Assert.Contains("už používa párovanie", Get<InfoBox>(form, "infoDir").Text);
                // The count stays at two, so the refused pairing was not stored.
                Assert.Equal(2, Pairing.LoadAll().Count);
            }
        }

        /// <summary>
        /// Starts with two pairings of 30 and 60 minutes, so the form opens on step 4, the
        /// overview. Editing item 1 with frequency index 3 turns its 60 into 120, giving {30, 120}.
        /// Opening the first pairing's folder and then the logs each add one explorer-log line.
        /// Removing one pairing keeps the task while another remains; removing the last deletes it.
        /// </summary>
        [Fact]
        public void OverviewEditsRemovesAndOpensFolders()
        {
            // Only sub-101's import folder is created, and that is the path OpenFolder on item 0
            // must hand to explorer.
            Directory.CreateDirectory(Path.Combine(Root, "import", "sub-101"));
            using (var form = Open(portal, Pair("sub-101"), Pair("sub-202", 60)))
            {
                Assert.Equal(4, Get<int>(form, "step"));
                var list = Get<ListView>(form, "lvPairings");
                Select(list, 1);
                Call(form, "EditPairing");
                Assert.Equal("Uložiť zmeny", Get<FlatButton>(form, "btnNext").Text);
                Get<ComboBox>(form, "cmbFreq").SelectedIndex = 3;
                Call(form, "OnNext");
                Assert.Equal(new[] { 30, 120 }, Pairing.LoadAll().Select(p => p.EveryMinutes));

                Select(list, 0);
                Call(form, "OpenFolder");
                Click(Find<Button>(Get<Panel>(form, "pOverview"), "Otvoriť logy"));
                // Polls for up to 20 seconds until the log holds exactly two lines, one per open
                // request; reading at once could find a missing or partial file.
                WaitFor(() => File.Exists(ExplorerLog) && File.ReadAllLines(ExplorerLog).Length == 2, 20);
                var shown = File.ReadAllLines(ExplorerLog);
                Assert.Contains("explorer: " + Path.Combine(Root, "import", "sub-101"), shown);
                Assert.Contains("explorer: " + Paths.LogDir, shown);

                Call(form, "RemovePairing");
                Assert.Single(Pairing.LoadAll());
                Assert.True(Scheduler.Exists());
                // Re-selects index 0 because the remaining pairing moved into that position after
                // the removal.
                Select(list, 0);
                Call(form, "RemovePairing");
                Assert.Empty(Pairing.LoadAll());
                Assert.False(Scheduler.Exists());
            }
        }

        [Fact]
        public void ToggleStopsAndStartsAutomation()
        {
            using (var form = Open(portal, Pair("sub-101", 60)))
            {
                // Registers the task first, so the first ToggleAuto starts from the running state
                // and must delete it; the second must recreate it with the pairing's 60-minute
                // interval.
                Scheduler.Register(60);
                Call(form, "ToggleAuto");
                Assert.False(Scheduler.Exists());
                Assert.Equal("○  Automatika je zastavená", Get<Label>(form, "lblTask").Text);
                Call(form, "ToggleAuto");
                Assert.Contains("<Interval>PT60M</Interval>", Task());
                Assert.StartsWith("●  Automatika beží", Get<Label>(form, "lblTask").Text);
            }
        }

        [Fact]
        public void StartAdoptsTaskThatRunsAnotherProgram()
        {
            // Creates a MellaTia task through schtasks.exe that runs a different executable every
            // 30 minutes; the inner quotes around its path are escaped with backslashes inside the
            // quoted /TR value. Opening the window with a 15-minute pairing must then repoint the
            // command to this assembly and rewrite the interval.
            Assert.Equal(0, RunSchtasks("/Create /F /TN MellaTia /SC MINUTE /MO 30 /TR \"\\\"/old/EvsaTia.exe\\\" /run\""));
            using (Open(portal, Pair("sub-101", 15)))
                Assert.Equal(typeof(MainForm).Assembly.Location, Scheduler.CurrentCommand());
            Assert.Contains("<Interval>PT15M</Interval>", Task());
        }

        /// <summary>
        /// Returns the exit code of schtasks.exe; standard output is read to the end before
        /// WaitForExit so a full output pipe cannot stall the child process.
        /// </summary>
        static int RunSchtasks(string args)
        {
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Collection runs until the private diagnosing flag clears, for up to 60 seconds. The zip
        /// path is cut from the info text between its prefix and the first " – " separator.
        /// summary.txt must name the API base, the task registration and command, the pairing and
        /// its folder, zero pending batches and the log file planted beforehand, and explorer must
        /// be asked to select the zip.
        /// </summary>
        [Fact]
        public void DiagnosticsZipSummarisesEverythingAndIsSelectedInExplorer()
        {
            using (var form = Open(portal, Pair("sub-101")))
            {
                Scheduler.Register(30);
                // Plants a log file so the summary can be checked for listing log files by name.
                File.WriteAllText(Path.Combine(Paths.LogDir, "bridge_20261201.log"), "beh");
                Call(form, "CollectDiagnostics");
                WaitFor(() => !Get<bool>(form, "diagnosing"), 60);
                var text = Get<InfoBox>(form, "infoOverview").Text;
                Assert.StartsWith("Diagnostika je uložená: ", text);
                var zip = text.Substring("Diagnostika je uložená: ".Length).Split(new[] { " – " }, System.StringSplitOptions.None)[0];
                Assert.True(File.Exists(zip));
                string summary;
                using (var archive = ZipFile.OpenRead(zip))
                using (var r = new StreamReader(archive.GetEntry("summary.txt").Open()))
                    summary = r.ReadToEnd();
                Assert.Contains("API (Api): " + portal.Base, summary);
                Assert.Contains("Zaregistrovaná: áno", summary);
                Assert.Contains("Task To Run:", summary);
                Assert.Contains("Subjekt sub-101 (sub-101", summary);
                Assert.Contains("Subjekt sub-101: " + Path.Combine(Root, "import", "sub-101"), summary);
                Assert.Contains("Čakajúce dávky: 0", summary);
                Assert.Contains("bridge_20261201.log", summary);
                WaitFor(() => File.Exists(ExplorerLog), 20);
                Assert.Contains("explorer: /select," + zip, File.ReadAllText(ExplorerLog));
                File.Delete(zip);
            }
        }
    }
}
