/*
 * Fresh gives every test a new temp Root and points XDG_CONFIG_HOME, SCHTASKS_DIR and EXPLORER_LOG
 * into it; WithPortal adds a portal server process per test, and Portal starts that server on its
 * own copy of the data file. The helpers reach MainForm's private members by reflection, raise
 * click events, find controls by text, answer modal dialogs from a timer, and pump the message
 * loop while waiting. Environment variables are process-wide, which is why the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaTia.Tests
{
    // Each test gets its own connector home (XDG_CONFIG_HOME), task folder and explorer log.
    public abstract class Fresh : IDisposable
    {
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// Eight hex characters of a new GUID keep each test's folder distinct within the temp
        /// directory.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "evsatia-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        protected string ExplorerLog { get { return Path.Combine(Root, "explorer.log"); } }

        protected Fresh()
        {
            Directory.CreateDirectory(Root);
            // Set in the constructor, before any test body creates a form, so code reading these
            // variables sees this test's folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Root, "tasks"));
            Environment.SetEnvironmentVariable("EXPLORER_LOG", ExplorerLog);
        }

        public virtual void Dispose()
        {
            // Deletion errors are swallowed, so a file still in use does not fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }

        /// <summary>
        /// Walks up from the folder holding the test assembly until it reaches one that contains a
        /// stubs folder.
        /// </summary>
        static string FindRepo()
        {
            var d = Path.GetDirectoryName(typeof(Fresh).Assembly.Location);
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // The window in API-key mode against the portal, with these pairings saved (so it opens on the overview).
        private protected static MainForm Open(Portal portal, params Pairing[] pairings)
        {
            // Mode apikey together with the saved Portal.Key lets the form reach the portal
            // without an OAuth sign-in.
            Settings.Save(new Dictionary<string, string> { { "Api", portal.Base }, { "Prefix", "/api/connector/v1" }, { "Mode", "apikey" } });
            Vault.SaveKey(Portal.Key);
            Pairing.SaveAll(new List<Pairing>(pairings));
            var form = new MainForm();
            form.Show();
            return form;
        }

        private protected Pairing Pair(string id, int every = 30)
        {
            // Each import folder is Root/import/<id>, and each name is "Subjekt " plus the id,
            // which the diagnostics summary check matches.
            return new Pairing { SubjectId = id, SubjectName = "Subjekt " + id, ImportDir = Path.Combine(Root, "import", id), EveryMinutes = every };
        }

        private protected static void Pull(MainForm form)
        {
            // Starts a pull, then pumps messages until the private busy flag clears, within
            // WaitFor's default 120 seconds.
            Call(form, "PullNow");
            WaitFor(() => !Get<bool>(form, "busy"));
        }

        protected static void Select(ListView list, int index)
        {
            // Clears first so that only the given index ends up selected.
            list.SelectedItems.Clear();
            list.Items[index].Selected = true;
        }

        protected static T Get<T>(object o, string name)
        {
            // Reads private instance fields only; a wrong name makes GetField return null and the
            // call throw NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        protected static object Call(object o, string name, params object[] args)
        {
            // Unwraps TargetInvocationException so that tests see the invoked method's own
            // exception, for example in Assert.Throws<ApiException>.
            try { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        protected static void Click(Control c)
        {
            // LinkLabel handlers listen to LinkClicked, so it is raised through OnLinkClicked with
            // the first link; other controls get OnClick.
            if (c is LinkLabel link) Call(c, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
            else Call(c, "OnClick", EventArgs.Empty);
        }

        protected static T Find<T>(Control parent, string text) where T : Control
        {
            // Depth-first search of the control tree; returns the first match in Controls order,
            // or null if none.
            foreach (Control c in parent.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        // The next modal window (message box or dialog) is handed to handle once it is open.
        protected static void OnDialog(Action<Form> handle)
        {
            // A Windows Forms timer still ticks while a modal loop runs, so it must be armed
            // before the call that shows the dialog. It fires once, on the first form that is both
            // modal and visible.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal && f.Visible) { timer.Stop(); timer.Dispose(); handle(f); return; }
            };
            timer.Start();
        }

        protected static void Answer(DialogResult result)
        {
            // Setting DialogResult on a modal form closes it and makes ShowDialog return that
            // result.
            OnDialog(f => f.DialogResult = result);
        }

        protected static void WaitFor(Func<bool> done, int seconds = 120)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Pumps messages between checks so timers and UI handlers on this thread keep running;
            // throws TimeoutException once the given seconds pass.
            while (!done())
            {
                if (DateTime.Now > until) throw new TimeoutException();
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }

    public abstract class WithPortal : Fresh
    {
        /// <summary>
        /// A new server for each test, so edits to its data file never carry over to the next test.
        /// </summary>
        protected readonly Portal portal = new Portal();

        public override void Dispose() { portal.Dispose(); base.Dispose(); }
    }

    // The portal stand-in (stubs/elnoza/server.py) on a free loopback port, with its own copy of the data file.
    public sealed class Portal : IDisposable
    {
        readonly Process process;
        public readonly string DataFile = Path.Combine(Path.GetTempPath(), "elnoza-" + Guid.NewGuid().ToString("N") + ".json");
        public readonly string Base;
        public const string Key = "demo-api-kluc-2026";

        public Portal()
        {
            File.Copy(Path.Combine(Fresh.Repo, "stubs", "elnoza", "data.json"), DataFile);
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Fresh.Repo, "stubs", "elnoza", "server.py") + "\" --port 0 --data \"" + DataFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(psi);
            Base = "http://127.0.0.1:" + process.StandardOutput.ReadLine().Trim();
        }

        /// <summary>
        /// Data and Save read and replace the whole copied file, which the tests change between
        /// requests.
        /// </summary>
        public Dictionary<string, object> Data() { return Json.Parse(File.ReadAllText(DataFile)); }
        public void Save(Dictionary<string, object> data) { File.WriteAllText(DataFile, Json.Serialize(data)); }

        public void Dispose()
        {
            // Kill may throw if the process has already exited; the data copy is deleted either
            // way.
            try { process.Kill(); } catch { }
            File.Delete(DataFile);
        }
    }
}
