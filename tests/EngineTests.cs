using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EvsaTia.Tests
{
    // The engine (bridge.ps1 + helios.psm1 through powershell.exe) and the batch actions of the overview.
    public class EngineTests : WithPortal
    {
        static ListView Batches(MainForm form) { return Get<ListView>(form, "lvBatches"); }
        static string Info(MainForm form) { return Get<InfoBox>(form, "infoOverview").Text; }
        string Dir(string id) { return Path.Combine(Root, "import", id); }

        void SetDocument(string entryId, string key, object value)
        {
            var data = portal.Data();
            foreach (Dictionary<string, object> s in (object[])data["subjects"])
                foreach (Dictionary<string, object> d in (object[])s["documents"])
                    if ((string)d["entryId"] == entryId) d[key] = value;
            portal.Save(data);
        }

        int OpenOnServer(string sid)
        {
            var d = Json.Parse(Http.Get(portal.Base + "/api/connector/v1/subjects/" + sid + "/batches?status=open", Portal.Key));
            return ((object[])d["batches"]).Length;
        }

        [Fact]
        public void DownloadNowBringsFileNoteAttachmentsAndStateLine()
        {
            using (var form = Open(portal, Pair("sub-101")))
            {
                Pull(form);
                // The first pull creates batch #1 holding both documents of sub-101.
                Assert.StartsWith("Prenos dokončený bez chýb.\nSubjekt sub-101: Nová dávka #1: 2 dokladov", Info(form));
                var item = Batches(form).Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "UD_51234567_0001.txt", "2", "čaká na import" }, new[] { item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[4].Text });
                var bytes = File.ReadAllBytes(Path.Combine(Dir("sub-101"), "UD_51234567_0001.txt"));
                // The batch file is written in code page 1250, so the en dash and accents only
                // read back correctly with that encoding.
                Assert.Contains("Káva – zrnková", Encoding.GetEncoding(1250).GetString(bytes));
                Assert.True(File.Exists(Path.Combine(Dir("sub-101"), "UD_51234567_0001.INFO.txt")));
                Assert.True(File.Exists(Path.Combine(Dir("sub-101"), "PRILOHY", "PF2026-017", "faktura_PF2026-017.txt")));
                Assert.Contains("čaká na import: 1 · Nová dávka #1", Get<ListView>(form, "lvPairings").Items[0].ToolTipText);

                // A second pull with nothing new must not add a batch, and the list keeps its
                // single row.
                Pull(form);
                Assert.Contains("Nič nové na prenos", Info(form));
                Assert.Single(Batches(form).Items);
            }
        }

        [Fact]
        public void ChangedDocumentComesAgainOnlyWithIncludeChanged()
        {
            using (var form = Open(portal, Pair("sub-101")))
            {
                Pull(form);
                var batch = PendingBatch.LoadAll().Single();
                // The batch is confirmed on the server and closed locally before the document
                // changes, so the next pull sees a change made after transfer.
                Api.ConfirmBatch(portal.Base, "/api/connector/v1", Portal.Key, "sub-101", batch.BatchId);
                batch.MoveToDone("confirmed");
                SetDocument("e-1001", "version", 2);
                Pull(form);
                Assert.Contains("zmenené po prenose: 1", Info(form));
                // Without IncludeChanged the changed document is only counted, and no batch is
                // created.
                Assert.Empty(PendingBatch.LoadAll());

                // The flag is set on the form's own pairing list, so the next pull uses it without
                // a save.
                Get<List<Pairing>>(form, "pairings")[0].IncludeChanged = true;
                Pull(form);
                var again = PendingBatch.LoadAll().Single();
                Assert.Equal(new[] { "e-1001" }, again.DocumentList.Select(d => d.EntryId));
            }
        }

        [Fact]
        public void ScheduledRunPullsOnlyDuePairings()
        {
            Settings.Save(new Dictionary<string, string> { { "Api", portal.Base }, { "Prefix", "/api/connector/v1" }, { "Mode", "apikey" } });
            Vault.SaveKey(Portal.Key);
            ConfigWriter.Write(portal.Base, "/api/connector/v1", "apikey", "", "mellatia", 20, new List<Pairing> { Pair("sub-101"), Pair("sub-202") });
            // sub-202 is given a last run five minutes ago in UTC with a literal Z, and the test
            // expects it to be skipped as not yet due. sub-101 has no state file.
            File.WriteAllText(Path.Combine(Paths.StateDir, "pairing_sub-202.json"), "{\"lastRun\":\"" + DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}");
            // Main is non-public, so it is invoked by reflection with the same /run argument the
            // scheduled task passes.
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/run" } }));
            Assert.Equal(new[] { "sub-101" }, PendingBatch.LoadAll().Select(b => b.SubjectId));
            // No batch may be opened on the server for the skipped pairing.
            Assert.Equal(0, OpenOnServer("sub-202"));
        }

        [Fact]
        public void ConfirmImportClosesBatchOrEndsAsTheServerSays()
        {
            using (var form = Open(portal, Pair("sub-101"), Pair("sub-202")))
            {
                Pull(form);
                Assert.Equal(2, Batches(form).Items.Count);
                Select(Batches(form), 0);
                var first = (PendingBatch)Batches(form).Items[0].Tag;
                Answer(DialogResult.Yes);
                Call(form, "ConfirmBatch");
                Assert.Contains("je potvrdená ako naimportovaná", Info(form));
                Assert.Equal(0, OpenOnServer(first.SubjectId));
                Assert.Equal("confirmed", PendingBatch.LoadDone().Single().ClosedAs);

                // Cancelled on the server meanwhile: the file is retired and the record closed as cancelled.
                var second = (PendingBatch)Batches(form).Items[0].Tag;
                Api.CancelBatch(portal.Base, "/api/connector/v1", Portal.Key, second.SubjectId, second.BatchId);
                Select(Batches(form), 0);
                Answer(DialogResult.Yes);
                Call(form, "ConfirmBatch");
                Assert.Contains("dávka je vo elnoza.si už zrušená.", Info(form));
                Assert.True(File.Exists(Path.Combine(second.ImportDir, BatchFiles.StemOf(second.Filename) + ".ZRUSENE")));
                Assert.Equal(new[] { "cancelled", "confirmed" }, PendingBatch.LoadDone().Select(b => b.ClosedAs).OrderBy(s => s));

                // Unknown on the server: the record is removed.
                Pull(form);
                var third = PendingBatch.LoadAll().Single();
                // The record is rewritten with a batch id the server does not know, and then the
                // list is reloaded from disk.
                File.WriteAllText(third.JsonPath, File.ReadAllText(third.JsonPath).Replace(third.BatchId, "neznama"));
                Call(form, "RefreshBatches");
                Select(Batches(form), 0);
                Answer(DialogResult.Yes);
                Call(form, "ConfirmBatch");
                Assert.Contains("server elnoza.si dávku nepozná", Info(form));
                Assert.Empty(PendingBatch.LoadAll());
                Assert.Empty(Batches(form).Items);
            }
        }

        [Fact]
        public void RefusedDocumentsAreReportedAndComeInTheNextBatch()
        {
            using (var form = Open(portal, Pair("sub-101")))
            {
                Pull(form);
                Select(Batches(form), 0);
                OnDialog(dialog =>
                {
                    var list = dialog.Controls.OfType<CheckedListBox>().Single();
                    Assert.Equal(new[] { "PF/260017  PF2026/017  (Prijatá faktúra)", "VF/260009  VF2026/009  (Vydaná faktúra)" }, list.Items.Cast<object>().Select(o => o.ToString()));
                    // Only the second document is marked as refused, together with a reason.
                    list.SetItemChecked(1, true);
                    dialog.Controls.OfType<TextBox>().Single().Text = "chýba stredisko";
                    Click(Find<Button>(dialog, "Nahlásiť"));
                });
                Call(form, "RefusedDocuments");
                Assert.StartsWith("Výsledok dávky #1 nahlásený: 1 odmietnutých", Info(form));
                var batch = PendingBatch.LoadAll().Single();
                // The count is compared as a long (1L), because a boxed int would not equal it.
                Assert.Equal(new object[] { "partial", 1L }, new object[] { batch.ResultStatus, batch.ResultErrorCount });
                Assert.Equal("nahlásené odmietnuté: 1", Batches(form).Items[0].SubItems[4].Text);

                Select(Batches(form), 0);
                Call(form, "ConfirmBatch");
                Pull(form);
                var next = PendingBatch.LoadAll().Single();
                // Only the refused document comes again in the next batch.
                Assert.Equal(new[] { "e-1002" }, next.DocumentList.Select(d => d.EntryId));
            }
        }

        [Fact]
        public void CancelBatchRetiresFileAndReleasesDocuments()
        {
            using (var form = Open(portal, Pair("sub-101")))
            {
                Pull(form);
                Select(Batches(form), 0);
                Answer(DialogResult.Yes);
                Call(form, "CancelBatch");
                Assert.StartsWith("Dávka #1 (Subjekt sub-101) je zrušená.", Info(form));
                Assert.False(File.Exists(Path.Combine(Dir("sub-101"), "UD_51234567_0001.txt")));
                Assert.True(File.Exists(Path.Combine(Dir("sub-101"), "UD_51234567_0001.ZRUSENE")));
                Assert.Contains("NEIMPORTUJTE", File.ReadAllText(Path.Combine(Dir("sub-101"), "UD_51234567_0001.CANCELLED.txt")));
                Assert.Equal("cancelled", PendingBatch.LoadDone().Single().ClosedAs);

                Pull(form);
                var next = PendingBatch.LoadAll().Single();
                // After the cancel, the next batch gets sequence 2 and carries both released
                // documents again.
                Assert.Equal(new long[] { 2, 2 }, new[] { next.Sequence, next.Documents });
            }
        }

        [Fact]
        public void UnofferedFileIsShownAndDeletedFileIsDownloadedAgain()
        {
            var data = portal.Data();
            ((Dictionary<string, object>)data["limits"])["maxFileBytes"] = 200;
            portal.Save(data);
            using (var form = Open(portal, Pair("sub-101"), Pair("sub-202")))
            {
                Pull(form);
                var states = Batches(form).Items.Cast<ListViewItem>().ToDictionary(i => ((PendingBatch)i.Tag).SubjectId, i => i.SubItems[4].Text);
                Assert.Equal("⚠ server súbor dávky neponúka – zrušte ju vo elnoza.si", states["sub-101"]);
                Assert.Equal("too_large", PendingBatch.LoadAll().Single(b => b.SubjectId == "sub-101").FileUnavailableReason);

                var file = Path.Combine(Dir("sub-202"), "UD_40987654_0001.txt");
                // A file deleted locally is flagged as missing on refresh and downloaded again on
                // the next pull.
                File.Delete(file);
                Call(form, "RefreshBatches");
                Assert.Contains(Batches(form).Items.Cast<ListViewItem>(), i => i.SubItems[4].Text == "⚠ súbor chýba – stiahne sa znova");
                Pull(form);
                Assert.True(File.Exists(file));
            }
        }

        [Fact]
        public void LostResponseIsReconciledByAdoptingTheOpenBatch()
        {
            // This opens a batch on the server directly, so the connector has no local record of
            // it, as if the response had been lost.
            Http.PostJson(portal.Base + "/api/connector/v1/subjects/sub-101/batches", Portal.Key, new Dictionary<string, object> { { "includeChanged", false } });
            using (var form = Open(portal, Pair("sub-101")))
            {
                // With lostResponseAt set, the pull adopts the open batch instead of creating
                // another. The state fields are expected to be cleared to "" afterwards.
                File.WriteAllText(Path.Combine(Paths.StateDir, "pairing_sub-101.json"), "{\"lostResponseAt\":\"2026-12-01T10:00:00Z\",\"lastError\":\"x\"}");
                Pull(form);
                var adopted = PendingBatch.LoadAll().Single();
                // Sequence 1 shows the existing batch was adopted and no second one was created.
                Assert.Equal(new object[] { 1L, true, true }, new object[] { adopted.Sequence, adopted.FileOk, adopted.DocumentsOk });
                var state = Json.Parse(File.ReadAllText(Path.Combine(Paths.StateDir, "pairing_sub-101.json")));
                Assert.Equal("", Json.Str(state, "lostResponseAt"));
                Assert.Equal("", Json.Str(state, "lastError"));
            }
        }
    }
}
