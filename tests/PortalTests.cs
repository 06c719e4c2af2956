/*
 * Tests subject listing, OAuth sign-in with PKCE, token refresh and sign-out against the portal
 * process that WithPortal starts for each test; the tests edit its data file between steps to
 * change what the server returns. The subject tests drive MainForm from step 1 with Next, while
 * the OAuth tests call OAuth, Vault, Http and Api directly and use SignIn to do the browser part
 * of the flow by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EvsaTia.Tests
{
    // Subjects, sign-in (OAuth against the portal stand-in) and sign-out.
    public class PortalTests : WithPortal
    {
        /// <summary>
        /// Goes to step 1 and presses Next, which loads the subjects for step 2, then returns the
        /// subject list view; the test below keeps this reference across a reload.
        /// </summary>
        ListView SubjectsAfterContinue(MainForm form)
        {
            Call(form, "GoTo", 1);
            Call(form, "OnNext");
            return Get<ListView>(form, "lvSubjects");
        }

        /// <summary>
        /// The key's account sees two subjects, and sub-202, already paired, is marked in its row.
        /// After the second subject's members are emptied in the data file, pressing reload must
        /// leave one row, so the list is fetched from the server again.
        /// </summary>
        [Fact]
        public void SubjectsOfTheKeysAccountAreListedWithIcoAndRole()
        {
            using (var form = Open(portal, Pair("sub-202")))
            {
                var list = SubjectsAfterContinue(form);
                Assert.Equal(2, list.Items.Count);
                Assert.Equal(new[] { "Kaviareň Šafrán s.r.o.", "51234567", "Vlastník" }, new[] { list.Items[0].Text, list.Items[0].SubItems[1].Text, list.Items[0].SubItems[2].Text });
                Assert.Equal("Stolárstvo Ďurica  (už spárovaný)", list.Items[1].Text);
                Assert.Equal("Účtovník", list.Items[1].SubItems[2].Text);

                var data = portal.Data();
                ((Dictionary<string, object>)((object[])data["subjects"])[1])["members"] = new Dictionary<string, object>();
                portal.Save(data);
                Click(Find<LinkLabel>(Get<Panel>(form, "pStep2"), "Načítať znova"));
                Assert.Single(list.Items);
            }
        }

        [Fact]
        public void AccountWithoutSubjectsWarnsAndWrongKeyIsExplained()
        {
            // Maps a new API key to an account with no subjects. A second key the server does not
            // know must produce exactly the text Api.Explain gives for a 401 invalid_token error,
            // plus the failure status line.
            var data = portal.Data();
            ((Dictionary<string, object>)data["apiKeys"])["kluc-bez-subjektov"] = "acc-nikto";
            portal.Save(data);
            using (var form = Open(portal))
            {
                // The key is replaced while the form is open, and each later SubjectsAfterContinue
                // call must use the new key.
                Vault.SaveKey("kluc-bez-subjektov");
                SubjectsAfterContinue(form);
                Assert.StartsWith("Váš účet nemá prístup k žiadnemu subjektu", Get<InfoBox>(form, "infoSubj").Text);

                Vault.SaveKey("zly-kluc");
                SubjectsAfterContinue(form);
                Assert.Equal(Api.Explain(new ApiException(401, "invalid_token", "", "Token alebo API kľúč neplatí.")), Get<InfoBox>(form, "infoSubj").Text);
                Assert.Equal("Subjekty sa nepodarilo načítať.", Get<Label>(form, "lblStatus").Text);
            }
        }

        // What OAuth.Login does after the browser: the sign-in page's redirect, then the code exchange with PKCE.
        Dictionary<string, object> SignIn(OAuth.Endpoints ep, string verifier, string sentVerifier)
        {
            // The S256 challenge is the SHA-256 of the verifier in base64url: standard base64 with
            // the padding stripped and + and / turned into - and _.
            string challenge;
            using (var sha = SHA256.Create())
                challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var req = (HttpWebRequest)WebRequest.Create(ep.Authorize + "?response_type=code&client_id=mellatia&redirect_uri=http%3A%2F%2F127.0.0.1%3A1%2Fcallback&state=s&code_challenge=" + challenge + "&code_challenge_method=S256");
            // Redirects are not followed, so the Location header carrying the code can be read
            // here; the loopback port 1 callback is never contacted.
            req.AllowAutoRedirect = false;
            string location;
            using (var resp = req.GetResponse()) location = resp.Headers["Location"];
            // Takes the text after the first "code=" up to the next "&" and unescapes it; for
            // example ...?code=ab%2Fc&state=s gives ab/c.
            var code = Uri.UnescapeDataString(location.Substring(location.IndexOf("code=") + 5).Split('&')[0]);
            // sentVerifier may differ from verifier, letting a test check that the token endpoint
            // rejects a mismatched PKCE verifier.
            var tok = Json.Parse(Http.PostForm(ep.Token, new Dictionary<string, string> {
                { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", "http://127.0.0.1:1/callback" }, { "client_id", "mellatia" }, { "code_verifier", sentVerifier } }));
            // Copies the endpoints and client id into the token dictionary, the keys the refresh
            // and sign-out tests then depend on.
            tok["token_endpoint"] = ep.Token;
            tok["revoke_endpoint"] = ep.Revoke;
            tok["client_id"] = "mellatia";
            return tok;
        }

        [Fact]
        public void SignInRefreshesExpiredTokenAndSavesTheRotatedOne()
        {
            // Discovery must resolve the authorize and revoke URLs from the portal's metadata
            // document.
            var ep = OAuth.Discover("http://unused/login", portal.Base + "/.well-known/openid-configuration", "http://unused");
            Assert.Equal(portal.Base + "/connector/omega", ep.Authorize);
            Assert.Equal(portal.Base + "/oauth/revoke", ep.Revoke);
            var wrong = Assert.Throws<ApiException>(() => SignIn(ep, "overovac-1234567890-abcdefghijklmnop", "iny-overovac"));
            Assert.Equal("invalid_grant", wrong.Code);

            var tok = SignIn(ep, "overovac-1234567890-abcdefghijklmnop", "overovac-1234567890-abcdefghijklmnop");
            // Setting expires_at ten seconds in the past makes EnsureAccessToken refresh. It must
            // return a new access token and save it with a rotated refresh token and an expiry
            // more than 3000 seconds ahead, and the new token must list both subjects.
            tok["expires_at"] = OAuth.UnixNow() - 10;
            Vault.SaveTokens(tok);
            var access = OAuth.EnsureAccessToken(tok, m => { });
            Assert.NotEqual(Json.Str(tok, "access_token"), access);
            var saved = Vault.LoadTokens();
            Assert.Equal(access, Json.Str(saved, "access_token"));
            Assert.NotEqual(Json.Str(tok, "refresh_token"), Json.Str(saved, "refresh_token"));
            Assert.True(Json.Num(saved, "expires_at", 0) > OAuth.UnixNow() + 3000);
            Assert.Equal(2, Api.Subjects(portal.Base, "/api/connector/v1", access).Count);
        }

        /// <summary>
        /// Signing out through the step 1 link must delete the token file and reset the label. It
        /// must also revoke the refresh token on the server: afterwards a refresh attempt with that
        /// token fails with HTTP 400.
        /// </summary>
        [Fact]
        public void SignOutRevokesRefreshTokenAndRemovesTokenFile()
        {
            var ep = OAuth.Discover("", portal.Base + "/.well-known/openid-configuration", "");
            var tok = SignIn(ep, "overovac-1234567890-abcdefghijklmnop", "overovac-1234567890-abcdefghijklmnop");
            Vault.SaveTokens(tok);
            using (var form = new MainForm())
            {
                Assert.Equal("Prihlásený. Prihlásenie sa obnovuje automaticky.", Get<Label>(form, "lblAuthState").Text);
                Click(Find<LinkLabel>(Get<Panel>(form, "pStep1"), "Odhlásiť"));
                Assert.False(File.Exists(Paths.TokenFile));
                Assert.Equal("Neprihlásený.", Get<Label>(form, "lblAuthState").Text);
            }
            var ex = Assert.Throws<ApiException>(() => Http.PostForm(ep.Token, new Dictionary<string, string> {
                { "grant_type", "refresh_token" }, { "refresh_token", Json.Str(tok, "refresh_token") }, { "client_id", "mellatia" } }));
            Assert.Equal(400, ex.Status);
        }
    }
}
