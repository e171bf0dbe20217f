/*
 * Dialog listing the languages of LanguageList, each with its flag. When it closes with OK and a
 * row selected, the chosen ID becomes the LangID language. LangID then reloads its texts and
 * relabels its registered controls, and frmMain.SetLanguageTexts relabels the remaining texts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Scelta della lingua del programma fra quelle di Languages.dat, con le loro bandiere
    /// </summary>
    public class frmLingua : Form
    {
        private ListView listLingue = new ListView();

        public frmLingua(frmMain main)
        {
            LangID lang = main.LanguageManager;
            Text = lang.GetTextFromID("0194");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(260, 240);
            // Flags are drawn at 24 by 16 pixels whatever their file size.
            ImageList flags = new ImageList { ImageSize = new Size(24, 16) };
            listLingue.SetBounds(12, 12, 236, 180);
            listLingue.View = View.SmallIcon;
            listLingue.MultiSelect = false;
            listLingue.SmallImageList = flags;
            foreach (Language l in LanguageList.Items)
            {
                // Image.FromFile non segue le barre rovesciate sotto Mono
                using (FileStream fs = File.OpenRead(l.Image))
                    flags.Images.Add(Image.FromStream(fs));
                // The item uses the index of the image just added, which keeps each flag paired
                // with its language.
                ListViewItem item = listLingue.Items.Add(l.Descrizione, flags.Images.Count - 1);
                item.Tag = l;
                // Only the row whose ID equals the current LangID language starts selected.
                item.Selected = l.ID == lang.Language;
            }
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(76, 202, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(168, 202, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // A double click acts as OK, and the button's DialogResult then closes the dialog.
            listLingue.DoubleClick += delegate { btnOk.PerformClick(); };
            Controls.AddRange(new Control[] { listLingue, btnOk, btnCancel });
            // FormClosing also fires for Cancel and for the close box, so the DialogResult test
            // keeps those from changing the language.
            FormClosing += delegate
            {
                if (DialogResult == DialogResult.OK && listLingue.SelectedItems.Count > 0)
                {
                    lang.Language = ((Language)listLingue.SelectedItems[0].Tag).ID;
                    lang.SetLanguage();
                    main.SetLanguageTexts();
                }
            };
        }
    }
}
