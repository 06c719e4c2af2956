/*
 * Keeps the connector's local state on disk. Paths builds every location under one
 * application-data folder and creates missing folders whenever it is read. Pairings are stored as
 * tab-separated rows, Settings as key=value lines, and tokens and the key as DPAPI-encrypted files
 * through Vault. Batch records are JSON files saved by the bridge, which PendingBatch re-reads
 * from disk before each change. MoveToDone rewrites a record atomically before moving it to
 * BatchesDoneDir, which is then pruned by last write time. Json supplies lenient readers that turn
 * missing or mistyped values into defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvsaTia {
    /// <summary>
    /// One subject mapped to its import folder and download schedule, stored as one line of the
    /// pairings file.
    /// </summary>
    internal class Pairing {
        public string SubjectId, SubjectName, SubjectIco = "", ImportDir = "";
        public int EveryMinutes = DefaultMinutes;
        public bool IncludeChanged = false;
        public bool Attachments = true;

        // Interval automatického sťahovania v minútach.
        public const int MinMinutes = 15, MaxMinutes = 120, DefaultMinutes = 30;

        // Maximálna dĺžka názvu podpriečinka subjektu, aby celá cesta zostala čitateľná.
        private const int MaxFolderNameLength = 60;

        public Pairing() { }

        public string ToLine() {
            // Writes columns in a fixed order: id, name, ICO, folder, minutes, changed flag,
            // attachments flag. FromLine reads them by position, so this order must stay in step
            // with it. A null ICO or folder is written as empty.
            return string.Join("\t", SubjectId, SubjectName, SubjectIco ?? "", ImportDir ?? "", EveryMinutes.ToString(), IncludeChanged ? "1" : "0", Attachments ? "1" : "0");
        }
        public static Pairing FromLine(string l) {
            var p = l.Split('\t');
            // Fewer than five columns is rejected. Columns six and seven are optional.
            if (p.Length < 5) return null;
            // Example: minutes "10" or "abc" become 30, while "45" is kept. Only "1" enables
            // IncludeChanged. Attachments stays on unless column seven is exactly "0".
            var d = new Pairing() {
                SubjectId = p[0].Trim(),
                SubjectName = p[1],
                SubjectIco = p[2].Trim(),
                ImportDir = p[3].Trim(),
                EveryMinutes = int.TryParse(p[4].Trim(), out var m) && m >= MinMinutes && m <= MaxMinutes ? m : DefaultMinutes,
                IncludeChanged = p.Length > 5 && p[5].Trim() == "1",
                Attachments = p.Length <= 6 || p[6].Trim() != "0" // staré riadky (bez stĺpca) = prílohy zapnuté
            };
            // A row without id or import folder yields null, and LoadAll drops it.
            return (d.SubjectId.Length == 0 || d.ImportDir.Length == 0) ? null : d;
        }
        public static List<Pairing> LoadAll() {
            var r = new List<Pairing>();
            if (File.Exists(Paths.PairingsFile))
                foreach (var l in File.ReadAllLines(Paths.PairingsFile)) { var p = FromLine(l); if (p != null) r.Add(p); }
            return r;
        }
        public static void SaveAll(List<Pairing> list) {
            var sb = new StringBuilder();
            foreach (var p in list) sb.AppendLine(p.ToLine());
            // Replaces the whole file from the list. Rows that LoadAll dropped are therefore gone
            // after the next save.
            File.WriteAllText(Paths.PairingsFile, sb.ToString(), Encoding.UTF8);
        }
        // Predvolená priečinková štruktúra pri párovaní: ~\Documents\EvsaTia\<Subjekt>[ (IČO)].
        // Znaky neprípustné v názve priečinka sa nahradia "_", rovnako sa vyčistí aj IČO.
        public static string DefaultImportDir(string subjectName, string subjectIco = "") {
            var folder = SafeName(subjectName);
            // Truncation to 60 characters happens before the ICO is appended, so the suffix is
            // never cut.
            if (folder.Length > MaxFolderNameLength) folder = folder.Substring(0, MaxFolderNameLength).Trim();
            // Windows rejects folder names ending in a dot or space. Example: "Alfa: Beta." with
            // ICO "123" becomes "Alfa_ Beta", then "Alfa_ Beta (123)".
            folder = folder.TrimEnd('.', ' ');
            // A name that is empty after cleaning falls back to "Subjekt".
            if (folder.Length == 0) folder = "Subjekt";
            var ico = SafeName(subjectIco).TrimEnd('.', ' ');
            if (ico.Length > 0) folder = folder + " (" + ico + ")";
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal); // ~\Documents
            if (string.IsNullOrEmpty(docs))
                docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"); // záloha, ak Documents nevidieť
            // Jeden spoločný kmeň "EvsaTia" — pod ním len priečinky subjektov.
            return Path.Combine(docs, "EvsaTia", folder);
        }
        // Názov priečinka: zakázané Windows znaky "\ / : * ? " < > |" -> "_",
        // riadiace znaky sa odstránia a okraje sa orežú.
        static string SafeName(string text) {
            // Null maps to "", so an omitted ICO simply produces no suffix.
            if (text == null) return "";
            var t = Regex.Replace(text, @"[\\/:*?""<>|]", "_");
            // Control characters 0–31 are removed rather than replaced.
            t = Regex.Replace(t, @"[\x00-\x1F]", "");
            return t.Trim();
        }
        public static string NormalizeDir(string dir) {
            // Used to compare folders: "C:\Data\" and "C:\Data" normalize to the same string. A
            // path that GetFullPath rejects is kept as trimmed input, and a drive root comes back
            // as "C:".
            var d = (dir ?? "").Trim();
            try { d = Path.GetFullPath(d); } catch { }
            return d.TrimEnd('\\', '/');
        }
    }

    internal static class Paths {
        public static string Home {
            get {
                // Each read checks the base folder and its four subfolders and creates any that
                // are missing. Every other path property goes through Home, so reading any path
                // also creates the folder tree.
                var h = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elnoza", "HeliosConnector");
                foreach (var sub in new[] { "", "state", "logs", @"state\batches", @"state\batches\done" })
                    if (!Directory.Exists(Path.Combine(h, sub))) Directory.CreateDirectory(Path.Combine(h, sub));
                return h;
            }
        }
        public static string KeyFile { get { return Path.Combine(Home, "state", "key.dat"); } }
        public static string TokenFile { get { return Path.Combine(Home, "state", "tokens.dat"); } }
        public static string SettingsFile { get { return Path.Combine(Home, "settings.txt"); } }
        public static string PairingsFile { get { return Path.Combine(Home, "pairings.txt"); } }
        public static string Bridge { get { return Path.Combine(Home, "EvsaTia-Bridge.ps1"); } }
        public static string Module { get { return Path.Combine(Home, "HeliosTransfer.psm1"); } }
        public static string Config { get { return Path.Combine(Home, "config.psd1"); } }
        public static string StateDir { get { return Path.Combine(Home, "state"); } }
        public static string LogDir { get { return Path.Combine(Home, "logs"); } }
        public static string BatchesDir { get { return Path.Combine(Home, "state", "batches"); } }
        public static string BatchesDoneDir { get { return Path.Combine(Home, "state", "batches", "done"); } }

        // Rozbalí skripty enginu zo zabudovaných prostriedkov. Súbor sa zapíše vždy s BOM
        // a len vtedy, keď sa jeho obsah líši.
        public static void EnsureEngine() {
            Extract("bridge.ps1", Bridge);
            Extract("helios.psm1", Module);
        }

        private static void Extract(string resId, string dest) {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resId)) {
                // A missing embedded resource is skipped without error.
                if (s == null) return;
                var bytes = new MemoryStream(); s.CopyTo(bytes);
                var src = bytes.ToArray();
                bool bom = src.Length >= 3 && src[0] == 0xEF && src[1] == 0xBB && src[2] == 0xBF;
                // A resource without BOM gets one prepended; for example, 100 bytes become 103.
                byte[] want = bom ? src : new byte[src.Length + 3];
                if (!bom) { want[0] = 0xEF; want[1] = 0xBB; want[2] = 0xBF; Buffer.BlockCopy(src, 0, want, 3, src.Length); }
                // Compares the wanted bytes with the existing file and returns early if they are
                // identical, so an unchanged file is not rewritten and keeps its timestamp.
                if (File.Exists(dest)) {
                    var cur = File.ReadAllBytes(dest);
                    if (cur.Length == want.Length) {
                        bool same = true;
                        for (int i = 0; i < cur.Length; i++) if (cur[i] != want[i]) { same = false; break; }
                        if (same) return;
                    }
                }
                File.WriteAllBytes(dest, want);
            }
        }
    }

    // Jedna položka dávky (doklad).
    internal class BatchDocument {
        public string EntryId = "", DocumentKind = "", DocumentId = "", DocumentNumber = "";
        // identita dokladu v HELIOS: sborník a číslo dokladu
        public string Sbornik = "", CisloDokladu = "";

        public string Label {
            // Example: Sbornik "FA", CisloDokladu "12", DocumentNumber "INV5", DocumentKind
            // "invoice" give "FA/12  INV5  (invoice)". If all of these are empty, EntryId is
            // shown.
            get { var label = Sbornik.Length > 0 || CisloDokladu.Length > 0 ? Sbornik + "/" + CisloDokladu : "";
                  if (DocumentNumber.Length > 0) label += (label.Length > 0 ? "  " : "") + DocumentNumber;
                  if (DocumentKind.Length > 0) label += "  (" + DocumentKind + ")";
                  return label.Length > 0 ? label : EntryId; }
        }
    }

    // import sám zatvoril záznam dávky (potvrdená / zrušená / odstránená)
    internal class BatchRecordGoneException : Exception {
        public BatchRecordGoneException(string message) : base(message) { }
    }

    // Nepotvrdená dávka uložená bridge-om (Paths.BatchesDir).
    // Uzavreté záznamy sa presúvajú do Paths.BatchesDoneDir, kde sa drží len posledných DoneKeep.
    internal class PendingBatch {
        /// <summary>
        /// PruneDone keeps this many of the most recently written records in the done folder.
        /// </summary>
        const int DoneKeep = 50;

        public string JsonPath;
        /// <summary>
        /// The whole JSON record. Every property below reads from it on each access with a default,
        /// so replacing Raw updates them all.
        /// </summary>
        public Dictionary<string, object> Raw = new Dictionary<string, object>();

        public string SubjectId { get { return Json.Str(Raw, "subjectId"); } }
        public string SubjectName { get { return Json.Str(Raw, "subjectName"); } }
        public string BatchId { get { return Json.Str(Raw, "batchId"); } }
        public long Sequence { get { return Json.Num(Raw, "sequence", 0); } }
        public string Filename { get { return Json.Str(Raw, "filename"); } }
        public string Encoding { get { return Json.Str(Raw, "encoding"); } }
        public string FilePath { get { return Json.Str(Raw, "filePath"); } }
        public string ImportDir { get { return Json.Str(Raw, "importDir"); } }
        public long Documents { get { return Json.Num(Raw, "documents", 0); } }
        public long Attachments { get { return Json.Num(Raw, "attachments", 0); } }
        public string AttachmentsDir { get { return Json.Str(Raw, "attachmentsDir"); } }
        public bool FileOk { get { return Json.Bool(Raw, "fileOk", false); } }
        // Starý zápis bez stĺpcov kontroly prechádza ako "všetko OK". Len to, čo výslovne
        // hlási false, je nekompletné.
        public bool AttachmentsOk { get { return Json.Bool(Raw, "attachmentsOk", true); } }
        public bool DocumentsOk { get { return Json.Bool(Raw, "documentsOk", true); } }
        // Súbor dávky už nie je dostupný; dôvod je vo FileUnavailableReason.
        public bool FileUnavailable { get { return Json.Bool(Raw, "fileUnavailable", false); } }
        public string FileUnavailableReason { get { return Json.Str(Raw, "fileUnavailableReason"); } }
        // ako bol záznam uzavretý
        public string ClosedAs { get { return Json.Str(Raw, "closedAs"); } }
        public long SkippedCount { get { return Json.Num(Raw, "skippedCount", 0); } }
        public long ChangedCount { get { return Json.Num(Raw, "changedCount", 0); } }
        public long MissingCount { get { return Json.Num(Raw, "missingCount", 0); } }
        // verdikt posledného importu nad týmto záznamom
        public string ResultStatus { get { return Json.Str(Raw, "resultStatus"); } }
        public string ResultAt { get { return Json.Str(Raw, "resultAt"); } }
        public long ResultErrorCount { get { return Json.Num(Raw, "resultErrorCount", 0); } }

        public bool Incomplete {
            // The attachment flag counts only when Attachments > 0. A record marked
            // FileUnavailable is never Incomplete.
            get { return !FileUnavailable && (!FileOk || !DocumentsOk || (Attachments > 0 && !AttachmentsOk)); }
        }
        // Súbor bol stiahnutý v poriadku, ale na disku medzitým chýba.
        public bool FileMissing {
            // Applies only to files recorded as downloaded with a path. A file-system error counts
            // as not missing.
            get { var p = FilePath; if (!FileOk || p.Length == 0) return false; try { return !File.Exists(p); } catch { return false; } }
        }

        public DateTime? DownloadedAt {
            // RoundtripKind keeps a trailing "Z" as UTC before the conversion to local time. A
            // missing or unparsable value gives null.
            get { DateTime t; return DateTime.TryParse(Json.Str(Raw, "downloadedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t.ToLocalTime() : (DateTime?)null; }
        }
        public List<BatchDocument> DocumentList {
            get {
                var r = new List<BatchDocument>();
                // JavaScriptSerializer returns JSON arrays as object[]. A string is excluded
                // explicitly because it is also IEnumerable. Non-object entries and entries
                // without entryId are dropped, and the list is rebuilt on every access.
                if (!Raw.TryGetValue("documentList", out var o)) return r;
                var arr = o as System.Collections.IEnumerable;
                if (arr == null || o is string) return r;
                foreach (var e in arr) {
                    if (!(e is Dictionary<string, object> d)) continue;
                    var item = new BatchDocument() {
                        EntryId = Json.Str(d, "entryId"),
                        DocumentKind = Json.Str(d, "documentKind"),
                        DocumentId = Json.Str(d, "documentId"),
                        DocumentNumber = Json.Str(d, "documentNumber"),
                        Sbornik = Json.Str(d, "sbornik"),
                        CisloDokladu = Json.Str(d, "cisloDokladu")
                    };
                    if (item.EntryId.Length > 0) r.Add(item);
                }
                return r;
            }
        }

        public static List<PendingBatch> LoadAll() {
            return LoadDir(Paths.BatchesDir);
        }
        public static List<PendingBatch> LoadDone() {
            var r = LoadDir(Paths.BatchesDoneDir);
            // closedAt values come from UtcNow in a fixed-width format, so descending ordinal
            // comparison puts the newest first. Records without closedAt compare as "" and go
            // last.
            r.Sort((a, b) => string.CompareOrdinal(Json.Str(b.Raw, "closedAt"), Json.Str(a.Raw, "closedAt"))); // najnovší prvý
            return r;
        }
        static List<PendingBatch> LoadDir(string dir) {
            var list = new List<PendingBatch>();
            if (!Directory.Exists(dir)) return list;
            foreach (var f in Directory.GetFiles(dir, "batch_*.json")) { var b = PendingBatch.Load(f); if (b != null) list.Add(b); }
            // Newest download first. A missing date counts as DateTime.MinValue and sorts last,
            // and ties are ordered by path.
            list.Sort((a, b) => {
                var da = a.DownloadedAt ?? DateTime.MinValue; var db = b.DownloadedAt ?? DateTime.MinValue;
                int c = db.CompareTo(da);
                return c != 0 ? c : string.CompareOrdinal(a.JsonPath, b.JsonPath);
            });
            return list;
        }
        public static PendingBatch Load(string path) {
            // A read or parse failure, a non-object top level, or a missing batchId yields null,
            // and LoadDir skips that file.
            try {
                var raw = Json.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
                return raw != null && Json.Str(raw, "batchId").Length > 0
                    ? new PendingBatch() { JsonPath = path, Raw = raw } : null;
            } catch { return null; }
        }
        public static int CountFor(List<PendingBatch> batches, string subjectId) {
            int n = 0;
            foreach (var b in batches) if (b.SubjectId == subjectId) n++;
            return n;
        }
        public static bool AnyIncomplete(List<PendingBatch> batches) {
            foreach (var b in batches) if (b.Incomplete) return true;
            return false;
        }

        // Názov súboru = subjectId + batchId.
        public static string FileNameFor(string subjectId, string batchId) {
            // Example: subject "A/1" and batch "b.2" give "batch_A_1_b_2.json". The "batch_"
            // prefix is what LoadDir and PruneDone search for.
            return "batch_" + Regex.Replace(subjectId ?? "", @"[^A-Za-z0-9_-]", "_") + "_" + Regex.Replace(batchId ?? "", @"[^A-Za-z0-9_-]", "_") + ".json";
        }

        // Doplní do záznamu verdikt importu a zapíše ho atomicky.
        public void SetResult(string status, int errorCount) {
            // If ReadCurrent throws, nothing is written. Raw is replaced only after the write
            // succeeds.
            var raw = ReadCurrent();
            raw["resultStatus"] = status ?? "";
            raw["resultAt"] = UtcNow();
            raw["resultErrorCount"] = errorCount;
            WriteAtomic(raw);
            Raw = raw;
        }

        // Záznam sa nemaže: označí sa ako uzavretý (closedAs, closedAt) a presunie do BatchesDoneDir.
        public bool MoveToDone(string closedAs) {
            // Returns false without changes when the file is already gone, or disappears before
            // the write.
            if (string.IsNullOrEmpty(JsonPath) || !File.Exists(JsonPath)) return false;
            // Ak záznam medzitým uzavrel alebo odstránil iný proces, nepresúva sa ani neprepisuje.
            Dictionary<string, object> raw;
            try { raw = ReadCurrent(); }
            catch (BatchRecordGoneException) { return false; }
            catch (IOException) { raw = new Dictionary<string, object>(Raw); } // nečitateľný alebo cudzí záznam sa neprepisuje
            raw["closedAs"] = closedAs;
            raw["closedAt"] = UtcNow();
            // The closing fields are written before the move, so a record moved by this method
            // carries closedAs and closedAt.
            try { WriteAtomic(raw); }
            catch (BatchRecordGoneException) { return false; } // medzičasom sa vyriešila a odstránila
            Raw = raw;
            var done = Paths.BatchesDoneDir;
            Directory.CreateDirectory(done);
            var dest = Path.Combine(done, Path.GetFileName(JsonPath));
            // File.Move does not overwrite, so a same-named record already in the done folder is
            // deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(JsonPath, dest);
            JsonPath = dest;
            // Touching the write time ranks this record among the newest when PruneDone sorts.
            try { File.SetLastWriteTimeUtc(dest, DateTime.UtcNow); } catch { }
            PruneDone(done);
            return true;
        }
        public void Delete() {
            if (!string.IsNullOrEmpty(JsonPath) && File.Exists(JsonPath)) File.Delete(JsonPath);
        }

        // Aktuálny záznam zo súboru (nie vlastná cache — iný proces ho medzičasom mohol
        // zatvoriť alebo odstrániť); BatchRecordGoneException = dávky niet.
        Dictionary<string, object> ReadCurrent() {
            string json;
            try { json = File.ReadAllText(JsonPath, System.Text.Encoding.UTF8); }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) {
                // Only a missing file or folder counts as a gone record. Other read errors
                // propagate unchanged.
                throw new BatchRecordGoneException("Záznam dávky #" + Sequence + " medzitým uzavrel konektor (potvrdená, zrušená alebo odstránená).");
            }
            var raw = Json.Parse(json);
            // null/iná dávka na rovnakej ceste = nečitateľné. Nikdy nenahrádzať cudzou dávkou.
            if (raw == null || Json.Str(raw, "batchId") != BatchId)
                throw new InvalidDataException("Záznam dávky " + Path.GetFileName(JsonPath) + " sa nedá prečítať.");
            return raw;
        }
        static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        void WriteAtomic(Dictionary<string, object> raw) {
            // Záznam mohol medzitým zmiznúť — vtedy sa dočasný súbor zmaže a hlási BatchRecordGoneException.
            var tmp = Path.Combine(Path.GetDirectoryName(JsonPath) ?? "", "~gui_" + Path.GetFileName(JsonPath) + ".tmp");
            File.WriteAllText(tmp, Json.Serialize(raw), Utf8NoBom);
            try {
                // File.Replace swaps the temp file into place and requires the target to exist. A
                // missing target surfaces as a not-found exception and is reported as
                // BatchRecordGoneException.
                File.Replace(tmp, JsonPath, null); // null = bez záložnej kópie
            } catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) {
                try { File.Delete(tmp); } catch { }
                throw new BatchRecordGoneException("Záznam dávky #" + Sequence + " medzitým uzavrel konektor (potvrdená, zrušená alebo odstránená).");
            }
        }
        /// <summary>
        /// Fixed-width UTC timestamp to the second, so string order matches time order.
        /// </summary>
        static string UtcNow() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        static void PruneDone(string doneDir) {
            try {
                var files = new List<FileInfo>();
                foreach (var f in Directory.GetFiles(doneDir, "batch_*.json")) files.Add(new FileInfo(f));
                // Newest first. For example, with 53 files the three oldest, at indexes 50–52, are
                // deleted. Any failure is ignored.
                files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = DoneKeep; i < files.Count; i++) { try { files[i].Delete(); } catch { } }
            } catch { }
        }
    }

    // Nastavenia konektora: riadky "kľúč=hodnota" v Paths.SettingsFile.
    internal static class Settings {
        public static Dictionary<string, string> Load() {
            // Keys are case-insensitive. Lines are split at the first '=', so values may contain
            // '='. Lines without '=' or starting with it are skipped, and a later duplicate key
            // overwrites an earlier one.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(Paths.SettingsFile))
                foreach (var l in File.ReadAllLines(Paths.SettingsFile, Encoding.UTF8)) {
                    int i = l.IndexOf('=');
                    if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
            return d;
        }
        public static void Save(Dictionary<string, string> settings) {
            var sb = new StringBuilder();
            foreach (var kv in settings) sb.AppendLine(kv.Key + "=" + kv.Value);
            // Replaces the whole file with every pair in the dictionary.
            File.WriteAllText(Paths.SettingsFile, sb.ToString(), Encoding.UTF8);
        }
    }

    internal static class Json {
        /// <summary>
        /// A new serializer per call, with the length limit raised so large batch records are
        /// accepted.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }; }
        public static Dictionary<string, object> Parse(string text) {
            // Returns null for blank text or JSON whose top level is not an object, such as an
            // array. Malformed JSON makes DeserializeObject throw.
            return string.IsNullOrWhiteSpace(text) ? null : Serializer().DeserializeObject(text) as Dictionary<string, object>;
        }
        public static string Str(Dictionary<string, object> d, string k) {
            object v;
            // Never returns null. A missing key or null value gives "", and numbers are formatted
            // with the invariant culture.
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }
        public static long Num(Dictionary<string, object> d, string k, long def) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            // A value that cannot be converted returns def. Convert rounds fractions, so 3600.7
            // becomes 3601.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
        public static bool Bool(Dictionary<string, object> d, string k, bool def) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            if (v is bool b) return b;
            bool r;
            // Accepts JSON booleans and the strings "true" or "false" in any case. Values such as
            // 1 or "yes" return def.
            return bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out r) ? r : def;
        }
        public static string Serialize(object o) { return Serializer().Serialize(o); }
    }

    // Tokeny a API kľúč šifrované pre aktuálneho používateľa (DPAPI).
    internal static class Vault {
        /// <summary>
        /// Mixed into DPAPI protection. Decryption needs the same value, so changing it makes
        /// existing token and key files unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvsaTia.HeliosConnector");

        static void Write(string path, string text) {
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));
        }
        static string Read(string path) {
            if (!File.Exists(path)) return null;
            // A decryption failure, for example a file protected by another Windows user, returns
            // null like a missing file.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return null; }
        }
        public static void SaveTokens(Dictionary<string, object> tokens) { Write(Paths.TokenFile, Json.Serialize(tokens)); }
        public static Dictionary<string, object> LoadTokens() {
            // Unparsable decrypted JSON also yields null, which EnsureAccessToken treats as "no
            // vault copy".
            try { return Json.Parse(Read(Paths.TokenFile)); } catch { return null; }
        }
        public static void ClearTokens() { if (File.Exists(Paths.TokenFile)) File.Delete(Paths.TokenFile); }
        public static void SaveKey(string key) { Write(Paths.KeyFile, key); }
        public static string LoadKey() { return Read(Paths.KeyFile); }
        /// <summary>
        /// Checks only that the file exists. LoadKey can still return null when decryption fails.
        /// </summary>
        public static bool HasKey() { return File.Exists(Paths.KeyFile); }
    }
}
