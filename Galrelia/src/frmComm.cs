/*
 * Dialog for the serial port, the baud rate and the auto-connect flag, built in code and preloaded
 * from Settings.Default. It saves nothing itself: the caller reads ComPort, BaudRate and
 * AutoConnect after the dialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galrelia.Properties;

namespace Galrelia
{
    /// <summary>
    /// Opzioni di comunicazione: porta seriale, velocità e connessione automatica all'avvio
    /// </summary>
    public class frmComm : Form
    {
        private ComboBox cmbPort = new ComboBox();
        private ComboBox cmbBaud = new ComboBox();
        private CheckBox chkAutoConnect = new CheckBox();

        public frmComm(frmMain main)
        {
            LangID lang = main.LanguageManager;
            Text = lang.GetTextFromID("0171");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(300, 150);
            Label lblPort = new Label { Text = lang.GetTextFromID("2010"), Bounds = new Rectangle(12, 15, 110, 20) };
            Label lblBaud = new Label { Text = lang.GetTextFromID("2011"), Bounds = new Rectangle(12, 45, 110, 20) };
            // The port list keeps the default editable style, so a stored name that GetPortNames
            // does not return can still be shown, and any name can be typed.
            cmbPort.SetBounds(130, 12, 158, 21);
            cmbPort.Items.AddRange(SerialPortUtils.GetPortNames());
            cmbPort.Text = Settings.Default.ComPort;
            cmbBaud.SetBounds(130, 42, 158, 21);
            cmbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
            // The rates are boxed ints, so the stored setting is selected only when it matches one
            // of them by value.
            cmbBaud.Items.AddRange(new object[] { 9600, 19200, 38400, 57600, 115200 });
            cmbBaud.SelectedItem = Settings.Default.BaudRate;
            // A stored rate not in the list, for example 4800, leaves no selection. The first
            // entry, 9600, is then chosen, so BaudRate always finds an item to cast.
            if (cmbBaud.SelectedIndex < 0)
                cmbBaud.SelectedIndex = 0;
            chkAutoConnect.SetBounds(12, 75, 276, 20);
            chkAutoConnect.Text = lang.GetTextFromID("2012");
            chkAutoConnect.Checked = Settings.Default.AutoConnect;
            // OK and Cancel close the dialog through their DialogResult. AcceptButton and
            // CancelButton map Enter and Esc to them.
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(116, 110, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(208, 110, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblPort, cmbPort, lblBaud, cmbBaud, chkAutoConnect, btnOk, btnCancel });
        }

        public string ComPort { get { return cmbPort.Text; } }

        public int BaudRate { get { return (int)cmbBaud.SelectedItem; } }

        public bool AutoConnect { get { return chkAutoConnect.Checked; } }
    }
}
