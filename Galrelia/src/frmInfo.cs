/*
 * About box that shows the product name from the assembly's AssemblyProduct attribute and the
 * assembly version. Its title and labels come from the main window's LangID.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Informazioni sul programma: nome e versione
    /// </summary>
    public class frmInfo : Form
    {
        public frmInfo(frmMain main)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
            Text = main.LanguageManager.GetTextFromID("0185");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(280, 110);
            Label lblName = new Label { Text = product, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), Bounds = new Rectangle(12, 12, 256, 28) };
            // The version is the Version of the assembly name, after the localized label text.
            Label lblVersion = new Label { Name = "lblVersion", Text = main.LanguageManager.GetTextFromID("1210") + " " + assembly.GetName().Version, Bounds = new Rectangle(12, 44, 256, 20) };
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(188, 72, 80, 28) };
            // The single button is both the accept and the cancel button, so Enter and Esc both
            // close the box.
            AcceptButton = CancelButton = btnOk;
            Controls.AddRange(new Control[] { lblName, lblVersion, btnOk });
        }
    }
}
