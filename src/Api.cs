using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace EvsaTia {
    // Chyba odpovede servera elnoza.si: HTTP status a kód z JSON poľa "error".
    internal class ApiException : Exception {
        public readonly int Status;
        public readonly string Code, Body;
        public ApiException(int status, string code, string body, string message) : base(message) {
            Status = status; Code = code ?? ""; Body = body ?? "";
        }
    }

    internal static class Http {
        public static string Get(string url, string bearer) { return Send("GET", url, bearer, null, null); }

        public static string PostForm(string url, Dictionary<string, string> fields) {
            var sb = new StringBuilder();
            foreach (var kv in fields) sb.Append(sb.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            return Send("POST", url, null, "application/x-www-form-urlencoded", sb.ToString());
        }

        public static string PostJson(string url, string bearer, object body) {
            return Send("POST", url, bearer, "application/json", Json.Serialize(body));
        }

        static string Send(string method, string url, string bearer, string contentType, string body) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Accept = "application/json";
            req.Timeout = 60000;
            if (!string.IsNullOrEmpty(bearer)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            if (body != null) {
                var bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = contentType;
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            try {
                using (var resp = (HttpWebResponse)req.GetResponse()) return ReadBody(resp);
            } catch (WebException ex) when (ex.Response is HttpWebResponse) {
                var resp = (HttpWebResponse)ex.Response;
                var text = ReadBody(resp);
                Dictionary<string, object> d = null;
                try { d = Json.Parse(text); } catch { }
                var msg = Json.Str(d, "message");
                throw new ApiException((int)resp.StatusCode, Json.Str(d, "error"), text, msg.Length > 0 ? msg : "HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription);
            }
        }

        static string ReadBody(HttpWebResponse resp) {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
    }

    internal class Subject {
        public string Id, Name, Ico, Role;
    }

    // Volania API konektora elnoza.si (base = Api + Prefix).
    internal static class Api {
        public class RefusedDocument {
            public string EntryId, Reason;
        }

        static string Url(string apiBase, string prefix, string path) {
            return (apiBase ?? "").TrimEnd('/') + "/" + (prefix ?? "").Trim('/') + path;
        }
        static string BatchUrl(string apiBase, string prefix, string subjectId, string batchId, string action) {
            return Url(apiBase, prefix, "/subjects/" + Uri.EscapeDataString(subjectId) + "/batches/" + Uri.EscapeDataString(batchId) + "/" + action);
        }

        public static List<Subject> Subjects(string apiBase, string prefix, string bearer) {
            var r = new List<Subject>();
            var d = Json.Parse(Http.Get(Url(apiBase, prefix, "/subjects"), bearer));
            object o;
            if (d != null && d.TryGetValue("subjects", out o) && o is object[] arr)
                foreach (var e in arr)
                    if (e is Dictionary<string, object> s)
                        r.Add(new Subject { Id = Json.Str(s, "id"), Name = Json.Str(s, "name"), Ico = Json.Str(s, "ico"), Role = Json.Str(s, "role") });
            return r;
        }

        public static void ConfirmBatch(string apiBase, string prefix, string bearer, string subjectId, string batchId) {
            Http.PostJson(BatchUrl(apiBase, prefix, subjectId, batchId, "confirm"), bearer, new Dictionary<string, object>());
        }

        public static void CancelBatch(string apiBase, string prefix, string bearer, string subjectId, string batchId) {
            Http.PostJson(BatchUrl(apiBase, prefix, subjectId, batchId, "cancel"), bearer, new Dictionary<string, object>());
        }

        public static Dictionary<string, object> PostBatchResult(string apiBase, string prefix, string bearer, string subjectId, string batchId, List<RefusedDocument> refused) {
            var list = new List<object>();
            foreach (var r in refused) list.Add(new Dictionary<string, object> { { "entryId", r.EntryId }, { "reason", r.Reason ?? "" } });
            return Json.Parse(Http.PostJson(BatchUrl(apiBase, prefix, subjectId, batchId, "result"), bearer, new Dictionary<string, object> { { "refused", list } }))
                ?? new Dictionary<string, object>();
        }

        static bool Is(Exception ex, int status, string code) {
            var a = ex as ApiException;
            return a != null && a.Status == status && a.Code == code;
        }
        public static bool IsBatchNotFound(Exception ex) { return Is(ex, 404, "batch_not_found"); }
        public static bool IsBatchCancelled(Exception ex) { return Is(ex, 409, "batch_cancelled"); }
        public static bool IsBatchConfirmed(Exception ex) { return Is(ex, 409, "batch_confirmed"); }

        // Vysvetlenie chyby pre používateľa.
        public static string Explain(Exception ex) {
            var a = ex as ApiException;
            if (a != null) {
                switch (a.Status) {
                    case 401: return "Prihlásenie alebo API kľúč neplatí (" + a.Message + "). Prihláste sa znova alebo uložte platný API kľúč v Rozšírených nastaveniach.";
                    case 403: return "Váš účet nemá v tomto subjekte oprávnenie na túto akciu (potrebná rola Účtovník alebo vyššia).";
                    case 404: return a.Code == "subject_not_found" ? "Subjekt vo elnoza.si neexistuje alebo k nemu už nemáte prístup." : "Server elnoza.si adresu nepozná (" + a.Message + "). Skontrolujte adresu API a prefix endpointov.";
                    case 410: return "Server elnoza.si súbor dávky neposkytuje (" + a.Message + ").";
                    default: return "Server elnoza.si vrátil chybu " + a.Status + (a.Code.Length > 0 ? " (" + a.Code + ")" : "") + ": " + a.Message;
                }
            }
            if (ex is WebException) return "Server elnoza.si nie je dostupný (" + ex.Message + "). Skontrolujte pripojenie a adresu API.";
            return ex.Message;
        }

        public static string ExplainBatch(Exception ex) {
            if (IsBatchNotFound(ex)) return "server elnoza.si dávku nepozná (bola odstránená).";
            if (IsBatchCancelled(ex)) return "dávka je vo elnoza.si už zrušená.";
            if (IsBatchConfirmed(ex)) return "dávka je vo elnoza.si už potvrdená ako naimportovaná.";
            return Explain(ex);
        }
    }
}
