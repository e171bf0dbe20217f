/*
 * A fixed-size options dialog whose check box starts from the stored Autoupdate setting and writes
 * it back, saving the settings, only when the dialog closes with OK. The search button calls
 * main.SearchUpdate(false) straight away, so a search runs even if the dialog is then cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galrelia.Properties;

namespace Galrelia
{
    /// <summary>
    /// Opzioni generali: controllo automatico degli aggiornamenti all'avvio e controllo immediato
    /// </summary>
    public class frmOpzioni : Form
    {
        private CheckBox chkAutoupdate = new CheckBox();

        public frmOpzioni(frmMain main)
        {
            LangID lang = main.LanguageManager;
            Text = lang.GetTextFromID("0197");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(320, 110);
            chkAutoupdate.SetBounds(12, 12, 296, 20);
            chkAutoupdate.Text = lang.GetTextFromID("2030");
            chkAutoupdate.Checked = Settings.Default.Autoupdate;
            Button btnSearch = new Button { Text = lang.GetTextFromID("2031"), Bounds = new Rectangle(12, 38, 200, 26) };
            // The click handler captures main, so the search goes through the main form rather
            // than through this dialog.
            btnSearch.Click += delegate { main.SearchUpdate(false); };
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(136, 72, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(228, 72, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { chkAutoupdate, btnSearch, btnOk, btnCancel });
            // OK and Cancel set DialogResult through their DialogResult property before closing,
            // so this handler stores and saves the box only after OK; any other close leaves the
            // setting as it was.
            FormClosing += delegate
            {
                if (DialogResult == DialogResult.OK)
                {
                    Settings.Default.Autoupdate = chkAutoupdate.Checked;
                    Settings.Default.Save();
                }
            };
        }
    }
}
