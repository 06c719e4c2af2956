/*
 * Opens MainForm with no settings, key or pairings, since Fresh gives each test an empty config
 * folder, and checks the first-run step, that the advanced settings survive closing, and that the
 * API key is saved encrypted and enables Next.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EvsaTia.Tests
{
    public class StartTests : Fresh
    {
        [Fact]
        public void FirstStartOpensSignInStepWithNothingPaired()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Equal(1, Get<int>(form, "step"));
                Assert.True(Get<Panel>(form, "pStep1").Visible);
                Assert.False(Get<Panel>(form, "pOverview").Visible);
                Assert.Equal("Neprihlásený.", Get<Label>(form, "lblAuthState").Text);
            }
        }

        [Fact]
        public void AdvancedSettingsAreKeptAfterClosing()
        {
            // Closing the form must save the four advanced fields; they read back under other key
            // cases ("api", "Prefix"), and a new form shows the saved authorize URL.
            using (var form = new MainForm())
            {
                form.Show();
                Get<TextBox>(form, "txtApi").Text = "http://127.0.0.1:9";
                Get<TextBox>(form, "txtAuth").Text = "http://127.0.0.1:9/connector/omega";
                Get<TextBox>(form, "txtDisc").Text = "http://127.0.0.1:9/.well-known/openid-configuration";
                Get<TextBox>(form, "txtPrefix").Text = "/api/connector/v2";
                form.Close();
            }
            var s = Settings.Load();
            Assert.Equal("http://127.0.0.1:9", s["api"]);
            Assert.Equal("/api/connector/v2", s["Prefix"]);
            using (var again = new MainForm())
                Assert.Equal("http://127.0.0.1:9/connector/omega", Get<TextBox>(again, "txtAuth").Text);
        }

        [Fact]
        public void ApiKeyIsStoredEncryptedAndAllowsToContinue()
        {
            // Saving with an empty key field writes no file and keeps Next disabled; a key padded
            // with spaces is stored trimmed and must not appear as plain text in the key file.
            using (var form = new MainForm())
            {
                Get<CheckBox>(form, "chkApiKeyMode").Checked = true;
                var save = Find<Button>(Get<Panel>(form, "pnlAdv"), "Uložiť kľúč");
                Click(save);
                Assert.False(File.Exists(Paths.KeyFile));
                Assert.False(Get<FlatButton>(form, "btnNext").Enabled);

                Get<TextBox>(form, "txtKey").Text = " tajny-kluc-42 ";
                Click(save);
                Assert.DoesNotContain("tajny-kluc-42", File.ReadAllText(Paths.KeyFile));
                Assert.Equal("tajny-kluc-42", Vault.LoadKey());
                Assert.True(Get<FlatButton>(form, "btnNext").Enabled);
                Assert.Equal("Režim API kľúč: kľúč je uložený.", Get<Label>(form, "lblAuthState").Text);
            }
        }
    }
}
