/*
 * Builds a diagnostic ZIP for support and returns its path. Collect creates a unique temp folder
 * and has a Bundle fill it. The Bundle's sections run in a fixed order and append text to shared
 * lists: summary lines, detected problems, archive contents and collection errors. Along the way
 * it copies whole files or their tails into the folder. WriteSummary runs last and turns those
 * lists into summary.txt. Collect then zips the folder to a ".part" file, renames it to the final
 * name and deletes the temp folder. The static helpers probe the registry, child processes, drives
 * and file tails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvsaTia
{
    // Export: diagnosticky balik pre supportu. Vytvori ZIP na ploche a popise, co obsahuje. Zbiera sluzbove udaje konektora - verziu, stav exportu, stav
    // zapracovania, nastavenia (vratane mena importneho priecinka) a chyby. Prilohy sa neposielaju.
    internal static class Diagnostics
    {
        // Z velkych suborov staci zaver.
        private const long LogTailBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Cap for small copied files: the .INFO/.CANCELLED notes from import folders and each
        /// pending batch's JSON.
        /// </summary>
        private const long SmallTailBytes = 200 * 1024;
        /// <summary>
        /// Caps both the import-file listing and how many .INFO and .CANCELLED notes are copied per
        /// folder.
        /// </summary>
        private const int ListingCap = 10;
        /// <summary>
        /// Caps how many closed batches get a line in the summary; the count of done files itself
        /// is not capped.
        /// </summary>
        private const int DoneListingCap = 15;

        // WNetGetConnection prelozi pismenko disku na UNC cestu (\\server\share), ak ide o mapovany sietovy disk.
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// The constructor argument true makes WriteAllText emit a UTF-8 byte order mark at the
        /// start of summary.txt, so the Slovak diacritics are decoded as UTF-8 by editors that look
        /// for it.
        /// </summary>
        private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);

        // Kluce stavu parovania, ktore sa vypisu v diagnostike.
        private static readonly string[] StateKeys = new string[]
        {
            "lastRun", "lastError", "lastBatch", "lastDocuments", "lastPullInfo", "lastFile", "pendingBatches", "lostResponseAt"
        };

        /// <summary>
        /// The timestamp has minute resolution, so two runs in the same minute produce the same
        /// name, and the later run replaces the earlier ZIP. Exceptions from Bundle.Build, zipping
        /// or moving propagate to the caller, but the finally block still removes the .part file
        /// and the temp folder.
        /// </summary>
        public static string Collect()
        {
            string zipPath = Path.GetFullPath(Path.Combine(OutputFolder(), "EvsaTia-diagnostika-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip"));
            string part = zipPath + ".part";
            // The 12-character GUID fragment gives each run its own temp folder, so concurrent or
            // leftover runs do not mix files.
            string tmp = Path.Combine(Path.GetTempPath(), "EvsaTia-diag-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(tmp);
            try
            {
                new Bundle(tmp).Build();
                DeleteIfExists(part);
                // Zipping to ".part" first means a half-written archive never appears under the
                // final name if CreateFromDirectory throws. The false argument stores the folder's
                // contents at the archive root rather than under the temp folder's name.
                ZipFile.CreateFromDirectory(tmp, part, CompressionLevel.Optimal, false, Encoding.UTF8);
                // File.Move fails when the destination already exists, so a ZIP from the same
                // minute is removed first.
                DeleteIfExists(zipPath);
                File.Move(part, zipPath);
                return zipPath;
            }
            finally
            {
                DeleteIfExists(part);
                // Cleanup errors are swallowed so they cannot hide the path or the original
                // exception.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        // Zapisujeme na plochu, inak do Dokumentov, naposledy do %TEMP%.
        private static string OutputFolder()
        {
            // Each candidate is accepted only if the path is non-empty and the folder actually
            // exists. A profile without a Desktop folder therefore falls through to Documents, and
            // then to the temp path.
            Environment.SpecialFolder[] candidates = { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal };
            foreach (Environment.SpecialFolder folder in candidates)
            {
                try
                {
                    string path = Environment.GetFolderPath(folder);
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
                }
                catch { }
            }
            return Path.GetTempPath();
        }

        /// <summary>
        /// Missing files and delete failures are both ignored. Callers use this only as best-effort
        /// cleanup before and after the move.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // Skopiruje najviac maxBytes z konca suboru; zdroj sa da citat, aj ked ho iny proces prave zapisuje.
        private static long CopyTail(string src, string dest, long maxBytes, out bool truncated)
        {
            // FileShare.ReadWrite | FileShare.Delete lets the open succeed while a writer keeps
            // the log open, or while another process renames or deletes it.
            using (FileStream input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Example: a 5 MB log with maxBytes of 2 MB seeks to the 3 MB offset, copies the
                // last 2 MB and reports truncated = true. A file at or under the cap is copied
                // whole from the start. With long.MaxValue the comparison is never true, so
                // nothing is cut.
                truncated = input.Length > maxBytes;
                if (truncated) input.Seek(input.Length - maxBytes, SeekOrigin.Begin);
                input.CopyTo(output);
                // The returned value is the number of bytes written, which AddFile shows in the
                // archive listing.
                return output.Length;
            }
        }

        // Vrati najnovsie subory podla LastWriteTime; subory neotvara.
        private static string[] Newest(string[] files, int count)
        {
            List<FileInfo> infos = new List<FileInfo>();
            foreach (string file in files) infos.Add(new FileInfo(file));
            // The comparison is reversed (b against a), so the list is sorted newest first.
            infos.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
            List<string> result = new List<string>();
            // A count larger than the list just returns every file, which is how Logs lists the
            // whole folder.
            for (int i = 0; i < infos.Count && i < count; i++) result.Add(infos[i].FullName);
            return result.ToArray();
        }

        // Verzia Windows z registra; na 64-bit Windows sa cita 64-bitove zobrazenie.
        private static string WindowsVersion()
        {
            try
            {
                // On a 64-bit OS the 64-bit view is requested explicitly, so a 32-bit process
                // reads the real key instead of the WOW64-redirected one.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string product = Str(key.GetValue("ProductName"));
                        string release = Str(key.GetValue("DisplayVersion"));
                        // DisplayVersion is preferred and ReleaseId is used only when the first is
                        // empty. Str turns a missing value into "", so the release part is simply
                        // omitted.
                        if (release.Length == 0) release = Str(key.GetValue("ReleaseId"));
                        string build = Str(key.GetValue("CurrentBuild"));
                        string ubr = Str(key.GetValue("UBR"));
                        // Na Windows 11 ostava ProductName v registri "Windows 10 ..."; podla buildu doplnime spravny nazov.
                        int number;
                        // Example: ProductName "Windows 10 Pro" with CurrentBuild "22631" becomes
                        // "Windows 11 Pro". A build below 22000, or an unparsable one, keeps the
                        // registry name.
                        if (int.TryParse(build, out number) && number >= 22000 && product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                            product = "Windows 11" + product.Substring("Windows 10".Length);
                        // The result has the form "product release (build B.UBR)". If ProductName
                        // is empty, or the key is missing or throws, the generic
                        // Environment.OSVersion string is returned instead.
                        if (product.Length > 0) return product + (release.Length > 0 ? " " + release : "") + " (build " + build + (ubr.Length > 0 ? "." + ubr : "") + ")";
                    }
                }
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        // Verzia .NET Framework podla hodnoty Release: 528040 je 4.8, 533320 je 4.8.1.
        private static string DotNetVersion()
        {
            // The CLR version is appended to every result, including the fallback branches.
            string clr = "CLR " + Environment.Version;
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (key == null) return "4.x bez záznamu NDP\\v4\\Full; " + clr;
                    int release = 0;
                    // A missing or non-numeric Release leaves 0, which falls through to the "older
                    // than 4.7.2" label.
                    int.TryParse(Str(key.GetValue("Release")), out release);
                    // The thresholds are checked from highest to lowest, so the first one met
                    // names the version. For example, 528049 passes the 4.8 threshold but not
                    // 4.8.1.
                    string name = release >= 533320 ? "4.8.1" : release >= 528040 ? "4.8" : release >= 461808 ? "4.7.2" : "staršie než 4.7.2";
                    return ".NET Framework " + name + " (Release " + release + ", Version " + Str(key.GetValue("Version")) + "); " + clr;
                }
            }
            catch (Exception ex)
            {
                return "nezistené (" + ex.Message + "); " + clr;
            }
        }

        // Spusti proces bez okna a vrati jeho vystup v jednom riadku; po uplynuti casu ho ukonci.
        private static string Capture(string exe, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read asynchronously before waiting. A child that fills one
                    // redirected pipe would otherwise block and hit the timeout.
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    // On timeout the process is killed and the timeout in whole seconds is
                    // reported; 20000 ms gives "20 s". Output read so far is discarded.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return "neodpovedalo do " + (timeoutMs / 1000) + " s";
                    }
                    // stdout comes first and stderr is appended. Line breaks become " | " so the
                    // whole result fits on one summary line.
                    string output = (outTask.Result + errTask.Result).Trim().Replace("\r\n", " | ").Replace("\n", " | ");
                    // An empty result reports the exit code instead, so a silent failure is still
                    // visible.
                    return output.Length == 0 ? "bez výstupu (exit " + p.ExitCode + ")" : output;
                }
            }
            catch (Exception ex)
            {
                // Start failures, such as a missing executable, come back as text and never throw.
                return "chyba – " + ex.Message;
            }
        }

        // Typ disku ukaze, ci je importny priecinok lokalny, vymenitelny alebo sietovy.
        public static string PathKind(string path)
        {
            try
            {
                // UNC paths are checked first because they have no drive letter for the DriveInfo
                // lookup below.
                if (path.StartsWith(@"\\")) return "UNC cesta (sieťová zložka)";
                if (!Path.IsPathRooted(path)) return "relatívna cesta";
                string root = Path.GetPathRoot(path) ?? "";
                // Only roots with a drive letter and colon get past this check; anything else is
                // reported as an unknown path type.
                if (root.Length < 2 || root[1] != ':') return "neznámy typ cesty";
                string drive = root.Substring(0, 2).ToUpperInvariant();
                switch (new DriveInfo(drive).DriveType)
                {
                    case DriveType.Network:
                        // Example: "Z:\Import" on a mapped drive is reported as "sieťový
                        // (mapovaný) disk Z: → \\server\share". If the target cannot be resolved,
                        // only the drive letter is shown.
                        string target = MappedTarget(drive);
                        return "sieťový (mapovaný) disk " + drive + (target.Length > 0 ? " → " + target : "");
                    case DriveType.Fixed: return "lokálny disk " + drive;
                    case DriveType.Removable: return "vymeniteľný disk " + drive;
                    case DriveType.NoRootDirectory: return "disk " + drive + " nie je pripojený";
                    default: return "disk " + drive + " (" + new DriveInfo(drive).DriveType + ")";
                }
            }
            catch (Exception ex)
            {
                // A null path, invalid characters or a DriveInfo error all end up here as text, so
                // callers never see an exception.
                return "typ cesty sa nedá zistiť (" + ex.Message + ")";
            }
        }

        private static string MappedTarget(string drive)
        {
            try
            {
                // The buffer holds up to 1024 characters, and length passes that capacity in. Any
                // non-zero return from WNetGetConnection, including one for an unmapped drive,
                // yields an empty string.
                StringBuilder sb = new StringBuilder(1024);
                int length = sb.Capacity;
                return WNetGetConnection(drive, sb, ref length) == 0 ? sb.ToString() : "";
            }
            catch
            {
                return "";
            }
        }

        private static string StateFileName(Pairing pairing)
        {
            // Every character outside letters, digits, underscore and hyphen becomes "_"; for
            // example, SubjectId "a.b/1" gives "pairing_a_b_1.json". A null SubjectId gives
            // "pairing_.json". ImportFolderListing uses the same replacement for its archive
            // subfolder.
            return "pairing_" + Regex.Replace(pairing.SubjectId ?? "", "[^A-Za-z0-9_-]", "_") + ".json";
        }

        private static string JsonText(object value)
        {
            if (value == null) return "";
            // Strings and primitive values are written with invariant culture, so numbers keep a
            // dot decimal separator. Objects and lists go through Json.Serialize.
            if (value is string || value is IConvertible) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return Json.Serialize(value);
        }

        private static string Get(Dictionary<string, string> settings, string key)
        {
            string value;
            // A null dictionary and a missing key both give "", which Val then shows as the "not
            // set" placeholder.
            return settings == null || !settings.TryGetValue(key, out value) ? "" : value;
        }

        private static string Val(string s)
        {
            return string.IsNullOrEmpty(s) ? "(nenastavené)" : s;
        }

        private static string Str(object v)
        {
            // Convert.ToString turns null into an empty string. The ?? is an extra guard, and Trim
            // removes the padding some registry values carry.
            return (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        }

        private static string Size(long bytes)
        {
            // Uses whole kilobytes with integer division: 1536 bytes prints as "1 KB" and 1023 as
            // "1023 B".
            return bytes >= 1024 ? (bytes / 1024) + " KB" : bytes + " B";
        }

        // Zostava bundlu: najprv nacitane settings/parovania/dávky (Try), potom jednotlive oddiely. Vysledok sa zapisuje na poslednom mieste, aby Problems vedel vsetko, co pocas behu zozbieral.
        private class Bundle
        {
            /// <summary>
            /// This is the temp folder that Collect zips. Copied files go under it at their
            /// archive-relative paths.
            /// </summary>
            private readonly string root;
            /// <summary>
            /// Holds the section bodies only. WriteSummary wraps them with the problems above and
            /// the contents and collection errors below.
            /// </summary>
            private readonly StringBuilder summary = new StringBuilder();
            /// <summary>
            /// One entry per file actually copied into the archive, with its size.
            /// </summary>
            private readonly List<string> added = new List<string>();
            /// <summary>
            /// Collection failures such as exceptions and missing files, listed separately from
            /// real problems in the connector setup.
            /// </summary>
            private readonly List<string> notes = new List<string>();
            /// <summary>
            /// Findings about the connector itself, shown at the top of summary.txt.
            /// </summary>
            private readonly List<string> problems = new List<string>();

            public Bundle(string root)
            {
                this.root = root;
            }

            public void Build()
            {
                // The defaults are empty, case-insensitive collections. If a load fails, Try
                // records it and the later sections still run against empty data.
                Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<Pairing> pairings = new List<Pairing>();
                List<PendingBatch> batches = new List<PendingBatch>();
                Try("settings.txt", delegate { settings = Settings.Load(); });
                Try("pairings.txt", delegate { pairings = Pairing.LoadAll(); });
                Try("čakajúce dávky", delegate { batches = PendingBatch.LoadAll(); });

                // Each Section header is written before its Try. If the body throws, the header
                // remains and the error goes to the collection-error list.
                Section("Konektor");
                Try("konektor", Connector);
                Section("Systém");
                Try("systém", SystemInfo);
                Section("Nastavenia (settings.txt)");
                Try("nastavenia", delegate { SettingsSection(settings); });
                Section("Plánovaná úloha MellaTia");
                Try("plánovaná úloha", ScheduledTask);
                Section("Párovania (pairings.txt)");
                Try("párovania", delegate { PairingsSection(pairings); });
                Section("Importné priečinky HELIOS");
                Try("importné priečinky", delegate { ImportFolders(pairings); });
                Section("Dávky čakajúce na potvrdenie (state\\batches)");
                Try("čakajúce dávky", delegate { Batches(batches); });
                Section("Logy (" + Paths.LogDir + ")");
                Try("logy", Logs);
                // Config has no Section of its own because it only copies files into the archive
                // and adds no summary lines.
                Try("konfigurácia", Config);

                // Runs last so that the problems and archive entries recorded by every section
                // above are included.
                WriteSummary();
            }

            private void Connector()
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                AssemblyInformationalVersionAttribute info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                string version = info != null ? info.InformationalVersion : "";
                // Falls back to the numeric assembly version when the informational attribute is
                // missing or empty.
                if (string.IsNullOrEmpty(version)) version = asm.GetName().Version.ToString();
                Line("Verzia", version);
                Line("Program", asm.Location);
                Line("Domovský priečinok", Paths.Home);
                // Administrator membership is checked on the current token. Under UAC, an
                // unelevated process typically reports "nie" even for an admin account.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    Line("Beží ako správca", principal.IsInRole(WindowsBuiltInRole.Administrator) ? "áno" : "nie");
                }
            }

            private void SystemInfo()
            {
                Line("Windows", WindowsVersion());
                Line("64-bitový Windows", Environment.Is64BitOperatingSystem ? "áno" : "nie");
                Line("Proces konektora", Environment.Is64BitProcess ? "64-bit" : "32-bit");
                Line(".NET", DotNetVersion());
                // Writes its own lines directly into the summary, between the .NET and user lines.
                PowerShell();
                Line("Používateľ", Environment.UserDomainName + @"\" + Environment.UserName);
                Line("Počítač", Environment.MachineName);
                Line("Terminálová relácia (RDP)", SystemInformation.TerminalServerSession ? "áno" : "nie");
                Line("Časové pásmo", TimeZoneInfo.Local.DisplayName);
            }

            // Kluc PowerShellEngine v HKLM ma na 64-bit Windows 32-bitove aj 64-bitove zobrazenie, preto kontrolujeme obe.
            private void PowerShell()
            {
                const string name = @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine";
                RegistryView[] views = Environment.Is64BitOperatingSystem ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 } : new RegistryView[] { RegistryView.Default };
                foreach (RegistryView view in views)
                {
                    string label = "Windows PowerShell";
                    if (Environment.Is64BitOperatingSystem)
                    {
                        // Parsed as (view == Registry64) == Is64BitProcess, so this is true when
                        // the view's bitness matches the process. Example: a 32-bit process on
                        // 64-bit Windows marks the Registry32 view as the one the connector uses.
                        bool own = view == RegistryView.Registry64 == Environment.Is64BitProcess;
                        label += view == RegistryView.Registry32 ? " (32-bit" : " (64-bit";
                        label += own ? ", používa ju konektor)" : ")";
                    }
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = root.OpenSubKey(name))
                    {
                        string version = key == null ? "" : Str(key.GetValue("PowerShellVersion"));
                        Line(label, version.Length > 0 ? version : "nenájdená (chýba kľúč PowerShellEngine)");
                    }
                }

                string machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                Line("powershell.exe", (File.Exists(machine) ? "existuje" : "chýba") + " (" + machine + ")");
                // Runs even when the file check above failed; in that case Capture reports the
                // start error as text. The command prints each scope's execution policy and the
                // session language mode on one line, with a 20 s limit.
                Line("Execution policy / language mode", Capture(machine, "-NoProfile -NonInteractive -Command \"(Get-ExecutionPolicy -List | ForEach-Object { $_.Scope.ToString() + '=' + $_.ExecutionPolicy.ToString() }) -join ', '; 'LanguageMode=' + $ExecutionContext.SessionState.LanguageMode\"", 20000));
            }

            private void SettingsSection(Dictionary<string, string> settings)
            {
                // A missing file is labelled as using defaults. The values below still come from
                // whatever Settings.Load returned.
                Line("settings.txt", File.Exists(Paths.SettingsFile) ? "existuje" : "chýba (platia predvolené hodnoty)");
                Line("API (Api)", Val(Get(settings, "Api")));
                Line("Prihlasovacia stránka (Auth)", Val(Get(settings, "Auth")));
                Line("Discovery (Disc)", Val(Get(settings, "Disc")));
                Line("Prefix", Val(Get(settings, "Prefix")));
                Line("Režim prihlásenia (Mode)", Val(Get(settings, "Mode")));
            }

            private void ScheduledTask()
            {
                bool exists = Scheduler.Exists();
                Line("Zaregistrovaná", exists ? "áno" : "nie");
                // Without a registered task there is no account or command to compare, so the
                // section ends after one line.
                if (!exists) return;

                string logonType;
                string account = Scheduler.Principal(out logonType);
                // The logon type is shown in brackets only when it was read. InteractiveToken gets
                // an extra note that the task runs only while its account is logged on.
                Line("Účet úlohy", account.Length > 0 ? account + (logonType.Length > 0 ? " (" + logonType + (logonType == "InteractiveToken" ? " = beží len, kým je tento účet prihlásený" : "") + ")" : "") : "nepodarilo sa prečítať");
                string current = Environment.UserDomainName + @"\" + Environment.UserName;
                if (account.Length > 0 && !string.Equals(account.Substring(account.LastIndexOf('\\') + 1), Environment.UserName, StringComparison.OrdinalIgnoreCase))
                    problems.Add("Plánovaná úloha patrí účtu " + account + ", konektor teraz beží ako " + current + ": úloha beží len v relácii svojho účtu a s jeho nastaveniami a párovaniami.");

                string command = Scheduler.CurrentCommand();
                string selfCopy = Assembly.GetExecutingAssembly().Location;
                Line("Program úlohy", command ?? "nepodarilo sa prečítať");
                // The match is checked only when the command could be read, and the comparison
                // ignores case. On a mismatch the running copy's path is printed for comparison.
                if (command != null) Line("Zhoduje sa s touto kópiou", string.Equals(command, selfCopy, StringComparison.OrdinalIgnoreCase) ? "áno" : "nie (" + selfCopy + ")");

                string query = Scheduler.Describe();
                if (query == null)
                {
                    Line("schtasks /Query /V", "nepodarilo sa prečítať");
                    return;
                }
                summary.AppendLine("schtasks /Query /V:");
                // Carriage returns are removed and blank lines dropped. The remaining lines are
                // indented under the heading.
                foreach (string part in query.Replace("\r", "").Split('\n'))
                    if (part.Trim().Length > 0) summary.AppendLine("    " + part.TrimEnd());
            }

            private void PairingsSection(List<Pairing> pairings)
            {
                Line("pairings.txt", File.Exists(Paths.PairingsFile) ? "existuje" : "chýba");
                Line("Počet párovaní", pairings.Count.ToString());
                for (int i = 0; i < pairings.Count; i++)
                {
                    Pairing pairing = pairings[i];
                    // Numbering starts at 1. A missing ICO (company ID) is shown as the
                    // placeholder rather than left blank.
                    summary.AppendLine("  " + (i + 1) + ". " + pairing.SubjectName + " (" + pairing.SubjectId + ", IČO " + Val(pairing.SubjectIco) + ")");
                    Sub("Nastavenie", "priečinok " + pairing.ImportDir + " | každých " + pairing.EveryMinutes + " min | aj zmenené po prenose: " + (pairing.IncludeChanged ? "áno" : "nie") + " | prílohy: " + (pairing.Attachments ? "áno" : "nie"));
                    // Each pairing's state is read in its own Try, so one unreadable state file
                    // does not hide the others.
                    Try("stav párovania " + pairing.SubjectName, delegate { PairingState(pairing); });
                }
            }

            // Kazde parovanie ma vlastny stavovy subor; vypiseme jeho kluce a z lastError a lostResponseAt odvodime upozornenia.
            private void PairingState(Pairing pairing)
            {
                string file = StateFileName(pairing);
                string path = Path.Combine(Paths.StateDir, file);
                if (!File.Exists(path))
                {
                    Sub("Stav (" + file + ")", "súbor neexistuje (zatiaľ nebežalo)");
                    return;
                }
                // If parsing yields null, every key below prints "-".
                Dictionary<string, object> state = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                List<string> values = new List<string>();
                foreach (string key in StateKeys)
                {
                    object value;
                    // The keys are always listed in StateKeys order, and a key absent from the
                    // file prints "-".
                    values.Add(key + "=" + (state != null && state.TryGetValue(key, out value) ? JsonText(value) : "-"));
                }
                Sub("Stav (" + file + ")", string.Join(" | ", values.ToArray()));

                string lastError = Json.Str(state, "lastError");
                // Any non-empty lastError becomes a problem. The raw key list above already shows
                // the same value.
                if (lastError.Length > 0) problems.Add("Párovanie " + pairing.SubjectName + ": posledný beh skončil chybou – " + lastError);
                string lost = Json.Str(state, "lostResponseAt");
                if (lost.Length > 0) problems.Add("Párovanie " + pairing.SubjectName + ": odpoveď servera na prenos sa stratila (" + lost + ") – dávka zaznamenaná na serveri sa má dohľadať zosúladením pri ďalšom behu.");
            }

            private void ImportFolders(List<Pairing> pairings)
            {
                if (pairings.Count == 0)
                {
                    Line("Priečinky", "žiadne párovanie");
                    return;
                }
                // Dva subjekty mozu zdielat priecinok; jeho zoznam a poznamky sa nacitaju len raz.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Pairing pairing in pairings)
                {
                    // A null folder is treated like an empty one, so it is reported as a problem
                    // and the rest of the checks are skipped.
                    string dir = pairing.ImportDir ?? "";
                    summary.AppendLine("  " + pairing.SubjectName + ": " + Val(dir));
                    if (dir.Length == 0)
                    {
                        problems.Add("Párovanie " + pairing.SubjectName + " nemá nastavený importný priečinok.");
                        continue;
                    }
                    Sub("Typ cesty", PathKind(dir));
                    // Writability is tested on the folder itself when it exists. Otherwise it is
                    // tested on the nearest existing parent, where the folder would be created.
                    bool exists = Directory.Exists(dir);
                    Sub("Existuje", exists ? "áno" : "nie (engine ho vytvorí pri ďalšom behu)");
                    if (exists)
                    {
                        string fail;
                        bool writable = FolderCheck.IsWritable(dir, out fail);
                        Sub("Zapisovateľný", writable ? "áno" : "nie – " + fail);
                        if (!writable) problems.Add("Párovanie " + pairing.SubjectName + ": do priečinka " + dir + " sa nedá zapisovať (" + fail + ") – dávky sa nestiahnu.");
                    }
                    else
                    {
                        string ancestor = FolderCheck.ExistingAncestor(dir);
                        if (ancestor == null)
                        {
                            // No existing parent means the drive or share root itself is
                            // unreachable.
                            problems.Add("Párovanie " + pairing.SubjectName + ": cesta " + dir + " nie je dostupná (disk alebo sieťová zložka neexistuje).");
                        }
                        else
                        {
                            string fail;
                            bool writable = FolderCheck.IsWritable(ancestor, out fail);
                            Sub("Najbližší existujúci priečinok", ancestor + " | zapisovateľný: " + (writable ? "áno" : "nie – " + fail));
                        }
                    }
                    // The listing runs only for existing folders, and only the first time a folder
                    // is seen. HashSet.Add returns false for a repeat, so a shared folder is
                    // listed once, under the first pairing that uses it.
                    if (exists && seen.Add(dir)) Try("výpis " + dir, delegate { ImportFolderListing(pairing, dir); });
                }
            }

            // Vypis obsahuje len casy, velkosti a nazvy importnych suborov; do archivu idu iba poznamky .INFO a .CANCELLED.
            private void ImportFolderListing(Pairing pairing, string dir)
            {
                // Only *.txt files are classified here; ".ZRUSENE" files are counted by a separate
                // pattern further down.
                string[] all = Directory.GetFiles(dir, "*.txt");
                List<string> exports = new List<string>();
                List<string> infos = new List<string>();
                List<string> cancelled = new List<string>();
                foreach (string file in all)
                {
                    string name = Path.GetFileName(file);
                    // The suffix test ignores case. "x.INFO.txt" goes to the notes and
                    // "x.CANCELLED.txt" to the cancellations; every other .txt counts as an import
                    // file.
                    if (name.EndsWith(".INFO.txt", StringComparison.OrdinalIgnoreCase)) infos.Add(file);
                    else if (name.EndsWith(".CANCELLED.txt", StringComparison.OrdinalIgnoreCase)) cancelled.Add(file);
                    else exports.Add(file);
                }
                // The count covers all import files, while the listing below shows at most
                // ListingCap of the newest. It gives only the time, size and name, never the
                // content.
                Sub("Importné súbory *.txt", exports.Count + " (najnovších " + Math.Min(ListingCap, exports.Count) + " nižšie, len názvy)");
                foreach (string file in Newest(exports.ToArray(), ListingCap))
                {
                    FileInfo info = new FileInfo(file);
                    summary.AppendLine("        " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + "  " + info.Length.ToString().PadLeft(10) + "  " + info.Name);
                }
                Sub("Poznámky .INFO.txt", infos.Count + ", .CANCELLED.txt: " + cancelled.Count + ", zrušené súbory .ZRUSENE: " + Directory.GetFiles(dir, "*.ZRUSENE").Length);
                // Notes are stored under a subfolder named from the sanitized SubjectId. For a
                // shared folder this is the first pairing's subfolder only.
                string sub = "import/" + Regex.Replace(pairing.SubjectId ?? "", "[^A-Za-z0-9_-]", "_");
                // Each note is copied as at most its last 200 KB, up to ListingCap of the newest
                // per kind.
                foreach (string file in Newest(infos.ToArray(), ListingCap)) AddFile("poznámka " + Path.GetFileName(file), file, sub + "/" + Path.GetFileName(file), SmallTailBytes);
                foreach (string file in Newest(cancelled.ToArray(), ListingCap)) AddFile("poznámka " + Path.GetFileName(file), file, sub + "/" + Path.GetFileName(file), SmallTailBytes);
                string attachments = Path.Combine(dir, "PRILOHY");
                // Only the number of subfolders is reported; attachment files are neither opened
                // nor copied.
                if (Directory.Exists(attachments)) Sub("PRILOHY", Directory.GetDirectories(attachments).Length + " podpriečinkov");
                else Sub("PRILOHY", "priečinok neexistuje");
            }

            // Pri kazdej cakajucej davke ide riadok do summary.txt a jej JSON do config/state/batches/.
            private void Batches(List<PendingBatch> batches)
            {
                Line("Čakajúce dávky", batches.Count.ToString());
                foreach (PendingBatch batch in batches)
                {
                    // A batch that was never downloaded shows "-" instead of a time.
                    string downloaded = batch.DownloadedAt.HasValue ? batch.DownloadedAt.Value.ToString("yyyy-MM-dd HH:mm") : "-";
                    // A missing file is counted only when the server has not marked the batch
                    // unavailable, so the two warnings never overlap.
                    bool fileMissing = !batch.FileUnavailable && batch.FileMissing;
                    // The disk column shows "-" when no file path is recorded, and the result part
                    // appears only when ResultStatus is set.
                    summary.AppendLine("  #" + batch.Sequence + " " + batch.SubjectName + " | " + batch.Filename + " | dokladov " + batch.Documents + " | stiahnuté " + downloaded + " | fileOk=" + batch.FileOk + " attachmentsOk=" + batch.AttachmentsOk + " documentsOk=" + batch.DocumentsOk + " fileUnavailable=" + batch.FileUnavailable + (batch.FileUnavailableReason.Length > 0 ? " (" + batch.FileUnavailableReason + ")" : "") + " súborNaDisku=" + (batch.FilePath.Length == 0 ? "-" : fileMissing ? "chýba" : "áno") + (batch.ResultStatus.Length > 0 ? " | výsledok " + batch.ResultStatus + " (" + batch.ResultErrorCount + " odmietnutých, " + batch.ResultAt + ")" : ""));
                    // These three warnings are exclusive and checked in order. Unavailable on the
                    // server wins, then not yet downloaded, then downloaded but missing on disk.
                    if (batch.FileUnavailable)
                        problems.Add("Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): server súbor dávky neposkytuje (" + Val(batch.FileUnavailableReason) + ") – dávku treba zrušiť a preniesť kratšie obdobie.");
                    else if (!batch.FileOk)
                        problems.Add("Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): súbor sa ešte nestiahol, engine to skúsi pri ďalšom behu.");
                    else if (fileMissing)
                        problems.Add("Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): súbor " + batch.FilePath + " na disku chýba – engine ho stiahne znova (ak ho HELIOS po importe presunul, dávku stačí potvrdiť).");
                    // This check is independent of the three above. Example: a batch downloaded 8
                    // days ago gives TotalDays of about 8, which is over 7, so it gets the waiting
                    // warning as well.
                    if (batch.DownloadedAt != null && (DateTime.Now - batch.DownloadedAt.Value).TotalDays > 7)
                        problems.Add("Dávka #" + batch.Sequence + " (" + batch.SubjectName + ") čaká na potvrdenie importu viac než 7 dní.");
                    // The batch JSON goes into the archive as at most its last 200 KB.
                    AddFile("dávka " + Path.GetFileName(batch.JsonPath), batch.JsonPath, "config/state/batches/" + Path.GetFileName(batch.JsonPath), SmallTailBytes);
                }

                // Uzavrete davky: pocet suborov a riadok pre najnovsie z nich, bez kopirovania suborov.
                string done = Paths.BatchesDoneDir;
                // Counts only files matching "batch_*.json". The lines below come from
                // PendingBatch.LoadDone and are limited to its first DoneListingCap entries in the
                // order it returns them.
                Line("Uzavreté dávky (done)", Directory.Exists(done) ? Directory.GetFiles(done, "batch_*.json").Length + " súborov" : "priečinok neexistuje");
                List<PendingBatch> closed = PendingBatch.LoadDone();
                for (int i = 0; i < closed.Count && i < DoneListingCap; i++)
                {
                    PendingBatch batch = closed[i];
                    // Closing time comes from the raw JSON's closedAt field, and the result part
                    // appears only when ResultStatus is set.
                    summary.AppendLine("  #" + batch.Sequence + " " + batch.SubjectName + " | " + batch.Filename + " | uzavretá ako " + Val(batch.ClosedAs) + " " + Json.Str(batch.Raw, "closedAt") + (batch.ResultStatus.Length > 0 ? " | výsledok " + batch.ResultStatus + " (" + batch.ResultErrorCount + " odmietnutých)" : ""));
                }
            }

            // Vypis vsetkych logov a do archivu zaver troch najnovsich suborov bridge_*.log a gui_*.log.
            private void Logs()
            {
                // A missing log folder makes GetFiles throw, so the whole section becomes one
                // collection error.
                string[] all = Directory.GetFiles(Paths.LogDir);
                Line("Súbory", all.Length.ToString());
                // Passing the full length lists every file, newest first.
                foreach (string file in Newest(all, all.Length))
                {
                    FileInfo info = new FileInfo(file);
                    summary.AppendLine("  " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + "  " + info.Length.ToString().PadLeft(12) + "  " + info.Name);
                }
                // Each inner array holds a single pattern and only element 0 is read. Every
                // pattern contributes up to three of its newest files, each as at most its last 2
                // MB.
                string[][] sources = { new string[] { "bridge_*.log" }, new string[] { "gui_*.log" } };
                foreach (string[] pattern in sources)
                {
                    string[] files = Directory.GetFiles(Paths.LogDir, pattern[0]);
                    string[] newest = Newest(files, 3);
                    // A pattern with no files is noted as a collection error and is not treated as
                    // a connector problem.
                    if (newest.Length == 0) notes.Add("logs/" + pattern[0] + ": žiadny súbor");
                    foreach (string file in newest) AddFile("log " + Path.GetFileName(file), file, "logs/" + Path.GetFileName(file), LogTailBytes);
                }
            }

            // Konfiguracia a stavove subory parovani idu do archivu cele.
            private void Config()
            {
                // Missing files are noted as collection errors. Present ones are copied whole
                // because long.MaxValue never triggers truncation.
                AddIfExists("config.psd1", Paths.Config, "config/config.psd1");
                AddIfExists("pairings.txt", Paths.PairingsFile, "config/pairings.txt");
                AddIfExists("settings.txt", Paths.SettingsFile, "config/settings.txt");
                // Every pairing state file is copied whole. A missing state folder throws here,
                // after the three files above have already been added.
                foreach (string file in Directory.GetFiles(Paths.StateDir, "pairing_*.json"))
                    AddFile("stav " + Path.GetFileName(file), file, "config/state/" + Path.GetFileName(file), long.MaxValue);
            }

            // summary.txt sa pise posledny, aby obsahoval zoznam obsahu archivu aj vsetky zistene problemy.
            private void WriteSummary()
            {
                StringBuilder sb = new StringBuilder();
                // summary.txt goes in order: header with creation time, problems, section bodies,
                // archive contents, then collection errors.
                sb.AppendLine("EvsaTia konektor – diagnostika");
                sb.AppendLine("Vytvorené: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();
                sb.AppendLine("[Zistené problémy a upozornenia]");
                if (problems.Count == 0) sb.AppendLine("  žiadne");
                foreach (string problem in problems) sb.AppendLine("  " + problem);
                sb.Append(summary);
                sb.AppendLine();
                sb.AppendLine("[Obsah archívu]");
                // summary.txt itself is never added to the contents list, so an empty list means
                // it is the only file.
                if (added.Count == 0) sb.AppendLine("  (len summary.txt)");
                foreach (string item in added) sb.AppendLine("  " + item);
                sb.AppendLine();
                sb.AppendLine("[Problémy pri zbere]");
                if (notes.Count == 0) sb.AppendLine("  žiadne");
                foreach (string note in notes) sb.AppendLine("  " + note);
                // Written into the temp root, so it ends up at the top level of the ZIP.
                File.WriteAllText(Path.Combine(root, "summary.txt"), sb.ToString(), Utf8Bom);
            }

            private void Try(string item, Action action)
            {
                // Swallows every exception from the action and records it with its label. This is
                // what lets Build continue past a failing section.
                try { action(); }
                catch (Exception ex) { notes.Add(item + ": chyba – " + ex.Message); }
            }

            private void Section(string title)
            {
                // The blank line separates each bracketed section from the one before it.
                summary.AppendLine();
                summary.AppendLine("[" + title + "]");
            }

            private void Line(string label, string value)
            {
                summary.AppendLine(label + ": " + value);
            }

            private void Sub(string label, string value)
            {
                // The five-space indent nests these lines under the numbered pairing or folder
                // line written just before.
                summary.AppendLine("     " + label + ": " + value);
            }

            private void AddIfExists(string item, string src, string rel)
            {
                // Missing files are recorded by archive path, not by label.
                if (File.Exists(src)) AddFile(item, src, rel, long.MaxValue);
                else notes.Add(rel + ": chýba");
            }

            private void AddFile(string item, string src, string rel, long maxBytes)
            {
                try
                {
                    // Archive paths are written with forward slashes and converted to Windows
                    // separators here. Intermediate folders are created as needed.
                    string dest = Path.Combine(root, rel.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    bool truncated;
                    long copied = CopyTail(src, dest, maxBytes, out truncated);
                    // Example: a 5 MB log with the 2 MB cap is listed as "logs/name (2048 KB,
                    // skrátené na posledných 2048 KB)".
                    added.Add(rel + " (" + Size(copied) + (truncated ? ", skrátené na posledných " + Size(maxBytes) : "") + ")");
                }
                catch (Exception ex)
                {
                    // Read or create failures for a single file are noted and do not stop the rest
                    // of the section.
                    notes.Add(item + ": chyba – " + ex.Message);
                }
            }
        }
    }
}
