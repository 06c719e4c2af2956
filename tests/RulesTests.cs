/*
 * Checks helpers in isolation, with no portal process: the engine config must load in PowerShell,
 * the settings file parser must handle odd lines, the folder checks must behave, and Api's error
 * texts must match.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace EvsaTia.Tests
{
    // Rules the jobs rest on: the engine's config file, the settings file, folder checks, error texts.
    public class RulesTests : Fresh
    {
        [Fact]
        public void ConfigKeepsNamesWithApostrophesReadableForPowerShell()
        {
            // The name holds both typographic quotes and a plain apostrophe; the plain one must be
            // escaped for a single-quoted PowerShell string, or Import-PowerShellDataFile fails.
            var p = new Pairing { SubjectId = "s1", SubjectName = "Bistro ’U Jána’ s'r.o.", ImportDir = "/tmp/x", EveryMinutes = 15, Attachments = false };
            ConfigWriter.Write("http://127.0.0.1:1", "/api", "apikey", "", "mellatia", 20, new List<Pairing> { p });
            // Output is forced to UTF-8 on both ends so the accented letters and curly quotes
            // compare exactly; the value 20 passed to the writer must come back as KeepFiles.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"$c = Import-PowerShellDataFile '" + Paths.Config + "'; [Console]::OutputEncoding = [Text.Encoding]::UTF8; $c.Pairings[0].SubjectName + '|' + $c.Pairings[0].Attachments + '|' + $c.KeepFiles\"")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (var ps = Process.Start(psi))
                Assert.Equal("Bistro ’U Jána’ s'r.o.|False|20", ps.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void SettingsKeepValuesWithEqualsSignAndIgnoreKeyCase()
        {
            // The value contains "=", so the parser must split at the first "=" only. The appended
            // line has no "=" and must be skipped, leaving one entry, and the key must read back
            // under any case.
            Settings.Save(new Dictionary<string, string> { { "Disc", "http://h/x?a=b" } });
            File.AppendAllText(Paths.SettingsFile, "bez rovnítka\n");
            var s = Settings.Load();
            Assert.Equal("http://h/x?a=b", s["DISC"]);
            Assert.Single(s);
        }

        [Fact]
        public void FolderChecksFindNearestExistingParentAndRefuseMissingFolder()
        {
            // Root exists and is empty, so the nearest existing ancestor of Root/a/b/c is Root
            // itself.
            Assert.Equal(Root, FolderCheck.ExistingAncestor(Path.Combine(Root, "a", "b", "c")));
            string reason;
            Assert.False(FolderCheck.IsWritable(Path.Combine(Root, "a"), out reason));
            Assert.NotEqual("", reason);
            Assert.True(FolderCheck.IsWritable(Root, out reason));
            // Checking Root must leave no probe file behind.
            Assert.Empty(Directory.GetFileSystemEntries(Root));
        }

        [Fact]
        public void UnreachableServerAndRefusedRoleAreExplained()
        {
            // A request to loopback port 1 must fail with WebException, which Explain turns into
            // the unreachable-server text; a 404 subject_not_found is not treated as a missing
            // batch.
            var down = Assert.Throws<WebException>(() => Api.Subjects("http://127.0.0.1:1", "/api/connector/v1", "k"));
            Assert.StartsWith("Server elnoza.si nie je dostupný", Api.Explain(down));
            Assert.StartsWith("Váš účet nemá v tomto subjekte oprávnenie", Api.ExplainBatch(new ApiException(403, "forbidden", "", "")));
            Assert.False(Api.IsBatchNotFound(new ApiException(404, "subject_not_found", "", "")));
        }
    }
}
