using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvsaTia
{
    // Dialóg: doklady dávky, ktoré HELIOS pri importe odmietol, sa označia, doplní sa dôvod a nahlásia sa do elnoza.si.
    internal class RefusedDocumentsDialog : Form
    {
        readonly Func<List<Api.RefusedDocument>, string> submit;
        readonly CheckedListBox lstDocuments;
        readonly TextBox txtReason;
        readonly Label lblError;

        public int RefusedCount { get; private set; }

        /// <summary>
        /// submit returns error text; null or empty means success. On error the dialog stays open
        /// with the message shown.
        /// </summary>
        public RefusedDocumentsDialog(PendingBatch batch, Func<List<Api.RefusedDocument>, string> submit)
        {
            this.submit = submit;
            Text = "Odmietnuté doklady – dávka #" + batch.Sequence;
            ClientSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);

            var intro = new Label();
            // Sending with nothing checked is valid and reports that every document was accepted.
            intro.Text = "Označte doklady dávky #" + batch.Sequence + " (" + batch.SubjectName + "), ktoré HELIOS pri importe odmietol. Vrátia sa účtovníkovi vo elnoza.si. Bez označenia sa nahlási, že HELIOS prijal všetky doklady.";
            intro.SetBounds(16, 12, 528, 52);
            intro.ForeColor = Brand.Ink;
            Controls.Add(intro);

            lstDocuments = new CheckedListBox();
            lstDocuments.CheckOnClick = true;
            lstDocuments.SetBounds(16, 68, 528, 220);
            foreach (var d in batch.DocumentList)
                lstDocuments.Items.Add(new DocumentItem(d));
            Controls.Add(lstDocuments);

            var lbl = new Label();
            lbl.Text = "Dôvod odmietnutia (pre označené doklady)";
            lbl.AutoSize = true;
            lbl.ForeColor = Brand.Muted;
            lbl.Location = new Point(16, 296);
            Controls.Add(lbl);
            txtReason = new TextBox();
            txtReason.SetBounds(16, 316, 528, 26);
            Controls.Add(txtReason);

            lblError = new Label();
            lblError.SetBounds(16, 346, 528, 36);
            lblError.ForeColor = Brand.Bad;
            Controls.Add(lblError);

            var send = new FlatButton();
            send.Text = "Nahlásiť";
            send.SetBounds(332, 386, 100, 34);
            send.Click += (s, e) => Send();
            Controls.Add(send);
            var cancel = new FlatButton();
            cancel.Primary = false;
            cancel.Text = "Zrušiť";
            cancel.SetBounds(444, 386, 100, 34);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            AcceptButton = send;
            CancelButton = cancel;
        }

        void Send()
        {
            var refused = new List<Api.RefusedDocument>();
            foreach (DocumentItem item in lstDocuments.CheckedItems)
                refused.Add(new Api.RefusedDocument { EntryId = item.Document.EntryId, Reason = txtReason.Text.Trim() });
            lblError.Text = "";
            Cursor = Cursors.WaitCursor;
            string error;
            // submit runs synchronously on the UI thread. The cursor is restored even if it
            // throws, and the exception still propagates.
            try { error = submit(refused); }
            finally { Cursor = Cursors.Default; }
            if (!string.IsNullOrEmpty(error))
            {
                lblError.Text = error;
                return;
            }
            // Set only on success, so 0 after OK means nothing was refused.
            RefusedCount = refused.Count;
            DialogResult = DialogResult.OK;
            Close();
        }

        class DocumentItem
        {
            public readonly BatchDocument Document;
            public DocumentItem(BatchDocument document) { Document = document; }
            /// <summary>
            /// The list box displays ToString, so this is the text of each row.
            /// </summary>
            public override string ToString() { return Document.Label; }
        }
    }
}
