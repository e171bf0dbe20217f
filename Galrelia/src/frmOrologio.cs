/*
 * A dialog that shows the instrument's clock beside the PC clock, lets the user read it again or
 * write the PC time to it, and chooses US or European display format. A one-second timer refreshes
 * the PC time from Load until FormClosed, while the instrument time is read at Load and after each
 * read or sync. Both labels pass through Format, which follows whichever radio button is checked
 * at that moment. The format and the automatic sync flag go into Settings only when the dialog
 * closes with OK, and this form never calls Save on them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galrelia.Properties;

namespace Galrelia
{
    /// <summary>
    /// Orologio dello strumento: lettura, sincronizzazione con il PC, formato USA o europeo e
    /// sincronizzazione automatica (salvati nelle impostazioni con OK)
    /// </summary>
    public class frmOrologio : Form
    {
        private frmMain _main;
        private Label lblChemistTime = new Label();
        private Label lblPcTime = new Label();
        private RadioButton rdoUS = new RadioButton();
        private RadioButton rdoEU = new RadioButton();
        private CheckBox chkAutoSync = new CheckBox();
        private Timer timer = new Timer();

        public frmOrologio(frmMain main, bool formatUS)
        {
            _main = main;
            LangID lang = main.LanguageManager;
            Text = lang.GetTextFromID("0181");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(340, 210);
            Label lblChemist = new Label { Text = lang.GetTextFromID("2020"), Bounds = new Rectangle(12, 15, 120, 20) };
            Label lblPc = new Label { Text = lang.GetTextFromID("2021"), Bounds = new Rectangle(12, 40, 120, 20) };
            lblChemistTime.SetBounds(140, 15, 190, 20);
            lblPcTime.SetBounds(140, 40, 190, 20);
            Button btnRead = new Button { Text = lang.GetTextFromID("2022"), Bounds = new Rectangle(12, 66, 150, 26) };
            Button btnSync = new Button { Text = lang.GetTextFromID("2023"), Bounds = new Rectangle(178, 66, 150, 26) };
            btnRead.Click += delegate { ReadChemistTime(); };
            // Reading back right after the write makes the label show what the instrument now
            // holds, not just the time that was sent.
            btnSync.Click += delegate { _main.WriteTimeToChemist(); ReadChemistTime(); };
            rdoUS.SetBounds(12, 100, 150, 20);
            rdoUS.Text = lang.GetTextFromID("2024");
            rdoEU.SetBounds(178, 100, 150, 20);
            rdoEU.Text = lang.GetTextFromID("2025");
            // Both radio buttons sit in the same container, so they are mutually exclusive; the
            // caller's formatUS decides which one starts checked.
            rdoUS.Checked = formatUS;
            rdoEU.Checked = !formatUS;
            chkAutoSync.SetBounds(12, 128, 316, 20);
            chkAutoSync.Text = lang.GetTextFromID("2026");
            chkAutoSync.Checked = Settings.Default.AutoSyncTime;
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(156, 170, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(248, 170, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblChemist, lblChemistTime, lblPc, lblPcTime, btnRead, btnSync, rdoUS, rdoEU, chkAutoSync, btnOk, btnCancel });
            // A Windows Forms timer raises Tick on the UI thread, so the label can be set directly
            // with no Invoke.
            timer.Interval = 1000;
            timer.Tick += delegate { lblPcTime.Text = Format(DateTime.Now); };
            // The PC label is filled once before the timer starts, so it is not blank during the
            // first second.
            Load += delegate { lblPcTime.Text = Format(DateTime.Now); ReadChemistTime(); timer.Start(); };
            FormClosed += delegate { timer.Stop(); };
            FormClosing += new FormClosingEventHandler(frmOrologio_FormClosing);
        }

        /// <summary>
        /// Formato dell'orologio scelto: true per USA
        /// </summary>
        public bool FormatUS { get { return rdoUS.Checked; } }

        private string Format(DateTime time)
        {
            // Invariant culture keeps the separators and the AM/PM marker fixed whatever the PC
            // locale is; for example 14:05:09 shows as "02:05:09 PM" in US format and "14:05:09"
            // in European format.
            return time.ToString(FormatUS ? "MM/dd/yyyy hh:mm:ss tt" : "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ora dello strumento: secondi, minuti, ore, giorno della settimana, giorno, mese, anno dal 2000
        /// </summary>
        private void ReadChemistTime()
        {
            // Byte layout: t[0] seconds, t[1] minutes, t[2] hours, t[4] day, t[5] month, t[6]
            // years after 2000; t[3], the weekday, is ignored. An impossible value such as month 0
            // or day 32, a short array or a null result throws inside the try and shows "-".
            byte[] t = _main.ReadTimeChemist();
            try
            {
                lblChemistTime.Text = Format(new DateTime(2000 + t[6], t[5], t[4], t[2], t[1], t[0]));
            }
            catch (Exception)
            {
                lblChemistTime.Text = "-";
            }
        }

        private void frmOrologio_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The values change only in memory here; they reach disk only if some other code saves
            // Settings later.
            if (DialogResult == DialogResult.OK)
            {
                Settings.Default.TimeUS = FormatUS;
                Settings.Default.AutoSyncTime = chkAutoSync.Checked;
            }
        }
    }
}
