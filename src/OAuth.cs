/*
 * Signs the user in with the OAuth authorization-code flow with PKCE and keeps the resulting
 * tokens usable. Discover resolves the authorize, token and revoke URLs. Login opens the system
 * browser, catches the redirect on a one-shot loopback listener, exchanges the code, and stores
 * the endpoints and client id inside the returned token dictionary. EnsureAccessToken reads that
 * dictionary later, preferring the copy saved in Vault, and refreshes under a named mutex so
 * processes in the same session do not refresh at once. RevokeBestEffort uses the stored revoke
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvsaTia {
    // --- OAuth 2.0 + PKCE (klient v konektore drží tokeny, Portál funguje ako OAuth Server) ---
    internal static class OAuth {
        /// <summary>
        /// Sent on authorize, token and refresh requests, and copied into the token dictionary at
        /// login so refresh and revoke reuse that value.
        /// </summary>
        public static string ClientId = "mellatia";
        public static string Scope = "subjects:read invoices:read offline_access journal:transfer";
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current logon session, so only connector
        /// processes in that session wait on each other.
        /// </summary>
        const string TokenMutexName = @"Local\EvsaTiaTokens";

        public class Endpoints {
            public string Authorize, Token, Revoke;
        }

        // Zistí OAuth endpointy z discoveryUrl (RFC 8414 discovery). Čo discovery nevráti,
        // sa odvodí z loginUrl a apiBase.
        public static Endpoints Discover(string loginUrl, string discoveryUrl, string apiBase) {
            var ep = new Endpoints();
            // Any exception from the discovery request or its parsing is swallowed, leaving empty
            // fields for the fallbacks below.
            try {
                var d = Json.Parse(Http.Get(discoveryUrl, null));
                ep.Authorize = Json.Str(d, "authorization_endpoint");
                ep.Token = Json.Str(d, "token_endpoint");
                ep.Revoke = Json.Str(d, "revocation_endpoint");
            } catch { }
            if (string.IsNullOrEmpty(ep.Authorize)) ep.Authorize = loginUrl.TrimEnd('/');
            // Example: an apiBase ending in "/api/" gives ".../api/oauth/token". The authorize
            // fallback is loginUrl itself, without its trailing slash.
            if (string.IsNullOrEmpty(ep.Token)) ep.Token = apiBase.TrimEnd('/') + "/oauth/token";
            if (string.IsNullOrEmpty(ep.Revoke)) ep.Revoke = apiBase.TrimEnd('/') + "/oauth/revoke";
            return ep;
        }

        static string B64Url(byte[] b) {
            // Produces base64url without padding. For example, 32 bytes encode to 44 Base64
            // characters ending in one "=", which leaves 43 here.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        static byte[] Rnd(int n) {
            var b = new byte[n];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated. Every expires_at value is computed
        /// and compared on this scale.
        /// </summary>
        public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // Kompletný login flow (Authorization Code + PKCE, loopback). Blokuje (volá sa počas štartu app-u).
        public static Dictionary<string, object> Login(Endpoints ep, Action<string> log, int timeoutSec) {
            var verifier = B64Url(Rnd(32));
            string challenge;
            // Only the SHA-256 hash of the verifier's ASCII bytes goes into the browser URL. The
            // verifier itself is sent later, in the token request.
            using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // 16 random bytes give a 22-character value. The callback is rejected unless it echoes
            // this value exactly.
            var state = B64Url(Rnd(16));

            // Port 0 lets the OS choose a free loopback port. The chosen port is read back into
            // redirect_uri, which the token request must repeat unchanged.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var redirect = "http://127.0.0.1:" + port + "/callback";

            var authUrl = ep.Authorize
                + "?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&scope=" + Uri.EscapeDataString(Scope)
                + "&state=" + state
                + "&code_challenge=" + challenge + "&code_challenge_method=S256";

            log("Otváram prehliadač na prihlásenie…");
            // If the browser cannot be launched, the listener is stopped before the exception is
            // rethrown, so the port is released.
            try { Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true }); }
            catch { try { listener.Stop(); } catch { } throw; }

            string code = null, err = null;
            var done = new ManualResetEvent(false);
            // Accepts exactly one connection, reads a single chunk of up to 8192 bytes and parses
            // only its request line. It signals done in every outcome, exceptions included.
            var t = new Thread(() => {
                try {
                    using (var client = listener.AcceptTcpClient())
                    using (var ns = client.GetStream()) {
                        var buf = new byte[8192];
                        int n = ns.Read(buf, 0, buf.Length);
                        var line = Encoding.ASCII.GetString(buf, 0, n).Split('\n')[0];
                        // GET /callback?code=...&state=... HTTP/1.1
                        int sp1 = line.IndexOf(' '), sp2 = line.LastIndexOf(' ');
                        // Example: "GET /callback?code=a1&state=s9 HTTP/1.1" yields
                        // "/callback?code=a1&state=s9". A line with fewer than two spaces yields
                        // an empty path, which then fails the state check.
                        var path = sp1 >= 0 && sp2 > sp1 ? line.Substring(sp1 + 1, sp2 - sp1 - 1) : "";
                        var q = ParseQuery(path);
                        // A server-reported error takes precedence. Next, a state mismatch rejects
                        // the callback even when it carries a code. Only after both checks is the
                        // code accepted.
                        if (q.ContainsKey("error")) err = q["error"] + (q.ContainsKey("error_description") ? ": " + q["error_description"] : "");
                        else if (!q.ContainsKey("state") || q["state"] != state) err = "neplatný state";
                        else if (q.ContainsKey("code")) code = q["code"];
                        else err = "chýba code";

                        // The browser gets a 200 page in every case. The error text is
                        // HTML-encoded because it comes from the request.
                        var body = "<html><meta charset='utf-8'><body style='font-family:Segoe UI,Arial;padding:48px;color:#202124'>"
                            + "<h2>" + (err == null ? "Prihlásenie dokončené" : "Prihlásenie zlyhalo") + "</h2>"
                            + "<p style='font-size:15px'>" + (err == null ? "Môžete zavrieť toto okno a vrátiť sa do konektora." : WebUtility.HtmlEncode(err)) + "</p></body></html>";
                        var bodyB = Encoding.UTF8.GetBytes(body);
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                            + bodyB.Length + "\r\nConnection: close\r\n\r\n");
                        ns.Write(head, 0, head.Length); ns.Write(bodyB, 0, bodyB.Length); ns.Flush();
                    }
                } catch (Exception ex) { err = ex.Message; } finally { done.Set(); }
            }) { IsBackground = true };
            t.Start();

            var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
            // Waits in 100 ms slices and pumps the WinForms message loop between them, so the UI
            // stays responsive while the calling thread blocks.
            while (!done.WaitOne(100)) {
                Application.DoEvents();
                if (DateTime.UtcNow > deadline) {
                    // Stopping the listener makes the pending accept throw in the worker thread,
                    // which then sets done.
                    try { listener.Stop(); } catch { }
                    throw new Exception("Čas na prihlásenie vypršal (" + timeoutSec + " s). Skúste to znova.");
                }
            }
            try { listener.Stop(); } catch { }
            if (err != null) throw new Exception("Prihlásenie zamietnuté: " + err);

            log("Vymieňam kód za token…");
            var tokenBody = new Dictionary<string, string> {
                { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirect },
                { "client_id", ClientId }, { "code_verifier", verifier }
            };
            var res = Json.Parse(Http.PostForm(ep.Token, tokenBody));
            if (string.IsNullOrEmpty(Json.Str(res, "access_token"))) throw new Exception("Token endpoint nevrátil access_token.");
            // expires_at is absolute. For example, expires_in 3600 at UnixNow 1000 gives 4600; a
            // missing expires_in also counts as 3600.
            res["expires_at"] = UnixNow() + Json.Num(res, "expires_in", 3600);
            // Keeping the endpoints and client id with the tokens lets refresh and revoke work
            // from saved tokens without running discovery again.
            res["token_endpoint"] = ep.Token;
            res["revoke_endpoint"] = ep.Revoke;
            res["client_id"] = ClientId;
            return res;
        }

        // Vráti platný access_token; ak sa blíži expirácia, obnoví ho cez refresh_token. Obnova beží
        // pod pomenovaným mutexom, aby token naraz neobnovovali dva procesy.
        public static string EnsureAccessToken(Dictionary<string, object> tok, Action<string> log) {
            using (var tokenLock = new Mutex(false, TokenMutexName)) {
                bool locked = false;
                // Waits up to 30 s. An abandoned mutex still grants ownership to this thread, so
                // it counts as locked.
                try { locked = tokenLock.WaitOne(30000); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new TimeoutException("Prihlásenie práve obnovuje iný proces konektora. Skúste to znova o chvíľu.");
                try {
                    // Iný proces mohol medzitým token obnoviť a rotovať refresh_token — preto sa
                    // berie najnovší stav z Vaultu.
                    var latest = Vault.LoadTokens();
                    // When a vault copy exists, the refresh updates and saves that copy, and the
                    // dictionary passed in is not modified.
                    if (latest != null) tok = latest;

                    long now = UnixNow();
                    // A 60-second margin applies: at now 1000, expires_at 1061 is returned as is,
                    // while 1060 or less triggers a refresh.
                    if (!string.IsNullOrEmpty(Json.Str(tok, "access_token")) && Json.Num(tok, "expires_at", 0) > now + 60)
                        return Json.Str(tok, "access_token");
                    var rt = Json.Str(tok, "refresh_token");
                    if (string.IsNullOrEmpty(rt)) throw new ApiException(401, "token_expired", "", "Prihlásenie vypršalo");
                    log("Obnovujem prihlásenie…");
                    var body = new Dictionary<string, string> {
                        { "grant_type", "refresh_token" }, { "refresh_token", rt }, { "client_id", Json.Str(tok, "client_id") }
                    };
                    var res = Json.Parse(Http.PostForm(Json.Str(tok, "token_endpoint"), body));
                    var at = Json.Str(res, "access_token");
                    if (string.IsNullOrEmpty(at)) throw new ApiException(401, "token_expired", "", "Token endpoint nevrátil access_token");
                    tok["access_token"] = at;
                    // A refresh response without refresh_token keeps the old one. A new one
                    // replaces it.
                    if (!string.IsNullOrEmpty(Json.Str(res, "refresh_token"))) tok["refresh_token"] = Json.Str(res, "refresh_token");
                    tok["expires_at"] = now + Json.Num(res, "expires_in", 3600);
                    // Saved while the mutex is still held, so the next process to acquire it reads
                    // the rotated refresh_token from Vault.
                    Vault.SaveTokens(tok);
                    return at;
                } finally {
                    if (locked) { try { tokenLock.ReleaseMutex(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Revokes only the refresh token, and only when both the stored revoke endpoint and the
        /// refresh token are non-empty. Every exception is swallowed.
        /// </summary>
        public static void RevokeBestEffort(Dictionary<string, object> tok) {
            // Revoke ide na endpoint servera, ktorý tokeny vydal.
            try {
                var revokeEndpoint = Json.Str(tok, "revoke_endpoint");
                if (revokeEndpoint.Length > 0 && Json.Str(tok, "refresh_token").Length > 0) {
                    Http.PostForm(revokeEndpoint, new Dictionary<string, string> {
                        { "token", Json.Str(tok, "refresh_token") }, { "token_type_hint", "refresh_token" }, { "client_id", Json.Str(tok, "client_id") }
                    });
                }
            } catch { }
        }

        /// <summary>
        /// Reads everything after the first '?'. Pairs without '=' or with an empty name are
        /// skipped. '+' becomes a space before percent-decoding, so "%2B" still yields "+". A
        /// repeated name keeps its last value.
        /// </summary>
        static Dictionary<string, string> ParseQuery(string path) {
            var d = new Dictionary<string, string>();
            int i = path.IndexOf('?');
            if (i < 0) return d;
            foreach (var p in path.Substring(i + 1).Split('&')) {
                int e = p.IndexOf('=');
                if (e <= 0) continue;
                d[Uri.UnescapeDataString(p.Substring(0, e))] = Uri.UnescapeDataString(p.Substring(e + 1).Replace('+', ' '));
            }
            return d;
        }
    }
}
