/*
 * Dialog for entering a license. It shows the current mode and the public key from LicenseClass.
 * On OK it checks the trimmed text against two product codes. An accepted license is stored under
 * the current user's registry, the main window checks the license again, and the dialog closes
 * with OK. A rejected one gets a warning and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Sblocco del programma: mostra la chiave pubblica di questa macchina e accetta una licenza;
    /// una licenza valida va nel registro e il livello viene ricontrollato, una errata è rifiutata
    /// </summary>
    public class frmLicense : Form
    {
        private TextBox txtLicense = new TextBox();

        public frmLicense(frmMain main, string license, string mode)
        {
            LangID lang = main.LanguageManager;
            LicenseClass.LicenseClass check = new LicenseClass.LicenseClass();
            Text = lang.GetTextFromID("0186");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 170);
            Label lblMode = new Label { Text = lang.GetTextFromID("1104") + ": " + mode, Bounds = new Rectangle(12, 12, 336, 20) };
            Label lblKey = new Label { Text = lang.GetTextFromID("2050"), Bounds = new Rectangle(12, 40, 120, 20) };
            // The key box is read-only, so its text can be selected and copied but not edited.
            TextBox txtKey = new TextBox { Name = "txtPublicKey", Text = check.GetPublicKey(), ReadOnly = true, Bounds = new Rectangle(140, 38, 208, 20) };
            Label lblLicense = new Label { Text = lang.GetTextFromID("2051"), Bounds = new Rectangle(12, 70, 120, 20) };
            txtLicense.SetBounds(140, 68, 208, 20);
            txtLicense.Text = license ?? "";
            // Unlike Cancel, OK has no DialogResult, so a rejected license leaves the dialog open
            // for another try.
            Button btnOk = new Button { Text = "OK", Bounds = new Rectangle(176, 130, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(268, 130, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            btnOk.Click += delegate
            {
                // Spaces around a pasted license are removed, and the trimmed text is both checked
                // and stored.
                string text = txtLicense.Text.Trim();
                // Either of the two codes is enough, and they are tried in this order.
                if (check.CheckLicense(text, "SE2.00.00_DIS") || check.CheckLicense(text, "SE2.00.00_PRO"))
                {
                    // CreateSubKey opens the key and creates it when it is absent, under the
                    // current user only. The value is written before main.CheckLicense is called.
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Galrelia\MOD400");
                    key.SetValue("License", text);
                    key.Close();
                    main.CheckLicense();
                    MessageBox.Show(this, lang.GetTextFromID("2052"), Text);
                    // Setting DialogResult closes the dialog with OK, after the success message
                    // has been dismissed.
                    DialogResult = DialogResult.OK;
                }
                else
                    MessageBox.Show(this, lang.GetTextFromID("2053"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            Controls.AddRange(new Control[] { lblMode, lblKey, txtKey, lblLicense, txtLicense, btnOk, btnCancel });
        }
    }
}
