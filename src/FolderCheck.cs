using System;
using System.IO;

namespace EvsaTia
{
    // Kontrola importneho priecinka: zapis a zmazanie skusobneho suboru.
    internal static class FolderCheck
    {
        /// <summary>
        /// Probes by really creating and deleting a file, so the result reflects share and
        /// permission rules. On failure reason holds the exception message; on success it is empty.
        /// </summary>
        public static bool IsWritable(string dir, out string reason)
        {
            // A random eight-character suffix keeps concurrent checks of the same folder from
            // colliding on one file name.
            string probe = Path.Combine(dir, ".evsatia-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
                reason = "";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        // Najblizsi existujuci nadradeny priecinok, alebo null (disk/zdielanie neexistuje).
        public static string ExistingAncestor(string path)
        {
            try
            {
                // An invalid path makes GetFullPath throw; that is reported as null, like a
                // missing drive or share.
                string dir = Path.GetFullPath(path);
                while (dir != null && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
                return dir;
            }
            catch
            {
                return null;
            }
        }
    }
}
