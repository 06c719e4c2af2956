using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace EvsaTia
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // "/run" = spustenie z naplánovanej úlohy: jeden beh enginu bez okna.
            if (args.Length > 0 && string.Equals(args[0], "/run", StringComparison.OrdinalIgnoreCase))
            {
                // The exit code is the engine's own. Any exception prints its message to stderr
                // and returns 1.
                try { return RunBridgeOnce(false); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        // Spustí engine (bridge.ps1) raz a vráti jeho návratový kód.
        public static int RunBridgeOnce(bool force)
        {
            // Runs before every launch, so the scripts on disk match the embedded ones.
            Paths.EnsureEngine();
            var settings = Settings.Load();
            string mode;
            string credential;
            // The "apikey" comparison is case-sensitive; any other mode uses the stored tokens.
            if (settings.TryGetValue("Mode", out mode) && mode == "apikey")
                credential = Vault.LoadKey();
            else
            {
                var tok = Vault.LoadTokens();
                credential = tok == null ? null : OAuth.EnsureAccessToken(tok, m => { });
            }
            if (string.IsNullOrEmpty(credential))
                throw new ApiException(401, "no_credential", "", "Konektor nie je prihlásený ani nemá uložený API kľúč.");

            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Paths.Bridge + "\" -Config \"" + Paths.Config + "\"" + (force ? " -Force" : ""));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // The credential reaches the child process through its environment, not its command
            // line.
            psi.EnvironmentVariables["EVSATIA_TOKEN"] = credential;
            using (var p = Process.Start(psi))
            {
                // Blocks with no timeout until the engine exits.
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
