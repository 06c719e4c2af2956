using System;
using System.IO;
using System.Text;

namespace EvsaTia
{
    // Subor zrusenej davky sa premenuje na <stem>.ZRUSENE a vedla neho sa zapise poznamka <stem>.CANCELLED.txt.
    internal static class BatchFiles
    {
        public class RetireOutcome
        {
            public bool HadFile, Renamed;
            public string RenamedTo = "", Error = "";
        }

        public static string StemOf(string filename)
        {
            return Path.GetFileNameWithoutExtension(filename ?? "");
        }

        public static RetireOutcome Retire(PendingBatch batch, bool notFound)
        {
            RetireOutcome outcome = new RetireOutcome();
            string path = batch.FilePath.Length > 0 ? batch.FilePath : Path.Combine(batch.ImportDir, batch.Filename);
            if (batch.Filename.Length == 0 || !File.Exists(path)) return outcome;
            outcome.HadFile = true;
            string dir = Path.GetDirectoryName(path);
            string stem = StemOf(batch.Filename);
            try
            {
                string target = Path.Combine(dir, stem + ".ZRUSENE");
                if (File.Exists(target)) File.Delete(target);
                File.Move(path, target);
                outcome.Renamed = true;
                outcome.RenamedTo = Path.GetFileName(target);
            }
            catch (Exception ex)
            {
                outcome.Error = "súbor sa nepodarilo premenovať: " + ex.Message;
                return outcome;
            }
            try
            {
                string why = notFound ? "server elnoza.si dávku nepozná (bola odstránená)" : "dávka bola zrušená";
                File.WriteAllText(Path.Combine(dir, stem + ".CANCELLED.txt"),
                    "Dávka #" + batch.Sequence + " (" + batch.SubjectName + "): " + why + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "." + Environment.NewLine
                    + "Súbor " + batch.Filename + " bol premenovaný na " + outcome.RenamedTo + ". NEIMPORTUJTE ho do HELIOS-u;" + Environment.NewLine
                    + "doklady prídu v ďalšej dávke, ak stále patria do prenosu." + Environment.NewLine, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                outcome.Error = "poznámku sa nepodarilo zapísať: " + ex.Message;
            }
            return outcome;
        }
    }
}
