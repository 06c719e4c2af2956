using System;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

namespace EvsaTia
{
    // Naplanovana uloha "MellaTia" (Planovac uloh Windows cez schtasks.exe) spusta "EvsaTia.exe /run".
    internal static class Scheduler
    {
        private const string TaskName = "MellaTia";

        public static int Register(int everyMinutes)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string output;
            // The program path sits inside escaped quotes so a path with spaces stays one /TR
            // argument, and /F replaces an existing task of the same name. For example,
            // everyMinutes 15 gives "/SC MINUTE /MO 15". The schtasks exit code is returned, with
            // 0 meaning success.
            return Run("/Create /F /TN " + TaskName + " /SC MINUTE /MO " + everyMinutes + " /TR \"\\\"" + exe + "\\\" /run\"", out output);
        }

        public static void Unregister()
        {
            string output;
            // The exit code is ignored, so deleting a task that does not exist goes unreported.
            Run("/Delete /TN " + TaskName + " /F", out output);
        }

        public static bool Exists()
        {
            string output;
            // Any nonzero exit code counts as "no task", including a query that fails for another
            // reason.
            return Run("/Query /TN " + TaskName, out output) == 0;
        }

        // Program, ktory uloha spusta (bez uvodzoviek); null, ked uloha nie je.
        public static string CurrentCommand()
        {
            XmlDocument xml = TaskXml();
            // local-name() matches the elements whatever namespace the task XML declares.
            XmlNode node = xml == null ? null : xml.SelectSingleNode("//*[local-name()='Actions']/*[local-name()='Exec']/*[local-name()='Command']");
            // The quotes are stripped because the path was registered wrapped in quotes.
            return node == null ? null : node.InnerText.Trim().Trim('"');
        }

        // Ucet ulohy (UserId) a sposob prihlasenia (LogonType); "" ked uloha nie je.
        public static string Principal(out string logonType)
        {
            XmlDocument xml = TaskXml();
            XmlNode principal = xml == null ? null : xml.SelectSingleNode("//*[local-name()='Principals']/*[local-name()='Principal']");
            XmlNode user = principal == null ? null : principal.SelectSingleNode("*[local-name()='UserId']");
            XmlNode logon = principal == null ? null : principal.SelectSingleNode("*[local-name()='LogonType']");
            logonType = logon == null ? "" : logon.InnerText.Trim();
            return user == null ? "" : user.InnerText.Trim();
        }

        public static string Describe()
        {
            string output;
            // Returns null on any nonzero exit, so callers cannot tell a missing task from a
            // failed query.
            return Run("/Query /TN " + TaskName + " /V /FO LIST", out output) == 0 ? output : null;
        }

        private static XmlDocument TaskXml()
        {
            string output;
            if (Run("/Query /TN " + TaskName + " /XML", out output) != 0) return null;
            try
            {
                XmlDocument xml = new XmlDocument();
                // The output is trimmed first because whitespace before the XML declaration makes
                // LoadXml throw. Output that still cannot be parsed yields null.
                xml.LoadXml(output.Trim());
                return xml;
            }
            catch
            {
                return null;
            }
        }

        private static int Run(string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Stderr is drained in the background while stdout is read to the end. Reading
                // both synchronously could block once the error pipe fills. The stderr text is
                // discarded.
                p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
