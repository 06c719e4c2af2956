using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvsaTia
{
    // Zapise Paths.Config ako PowerShell data file (.psd1), ktory cita engine.
    internal static class ConfigWriter
    {
        public static void Write(string apiBase, string prefix, string mode, string tokenEndpoint, string clientId, int keepFiles, List<Pairing> pairings)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@{");
            sb.AppendLine("    ApiBase = " + Q(apiBase));
            sb.AppendLine("    Prefix = " + Q(prefix));
            sb.AppendLine("    Mode = " + Q(mode));
            sb.AppendLine("    TokenEndpoint = " + Q(tokenEndpoint));
            sb.AppendLine("    ClientId = " + Q(clientId));
            sb.AppendLine("    KeepFiles = " + keepFiles);
            sb.AppendLine("    Pairings = @(");
            foreach (Pairing p in pairings)
            {
                sb.AppendLine("        @{ SubjectId = " + Q(p.SubjectId) + "; SubjectName = " + Q(p.SubjectName) + "; SubjectIco = " + Q(p.SubjectIco)
                    + "; ImportDir = " + Q(p.ImportDir) + "; EveryMinutes = " + p.EveryMinutes
                    + "; IncludeChanged = " + B(p.IncludeChanged) + "; Attachments = " + B(p.Attachments) + " }");
            }
            sb.AppendLine("    )");
            sb.AppendLine("}");
            File.WriteAllText(Paths.Config, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Q(string s)
        {
            // PowerShell berie ako apostrof aj typograficke ‘ ’ ‚ ‛, preto sa zdvojuju vsetky.
            return "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        private static string B(bool b)
        {
            return b ? "$true" : "$false";
        }
    }
}
