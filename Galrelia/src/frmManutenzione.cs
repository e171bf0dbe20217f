/*
 * Shows a fixed-size, read-only dialog of instrument data. Each caption and value pair goes into a
 * label row, and a single OK button closes the dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Dati di manutenzione dello strumento: modello, numero di serie, versioni, ore di
    /// funzionamento e data dell'ultima manutenzione
    /// </summary>
    public class frmManutenzione : Form
    {
        public frmManutenzione(string model, string serial, string firmware, string hardware, int work_seconds, DateTime last_maintenance)
        {
            frmMain main = Application.OpenForms.OfType<frmMain>().FirstOrDefault();
            // When no frmMain is open, the captions come from a fresh LangID instead of the main
            // form's language manager.
            LangID lang = main != null ? main.LanguageManager : new LangID();
            Text = lang.GetTextFromID("2040");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(340, 220);
            // Work time is shown as whole hours and leftover minutes; for example, 5430 seconds
            // gives "1h 30min". A last_maintenance of DateTime.MinValue is shown as "-".
            string[,] rows =
            {
                { lang.GetTextFromID("1078"), model },
                { lang.GetTextFromID("1079"), serial },
                { lang.GetTextFromID("2041"), firmware },
                { lang.GetTextFromID("2042"), hardware },
                { lang.GetTextFromID("2043"), string.Format("{0}h {1:00}min", work_seconds / 3600, work_seconds / 60 % 60) },
                { lang.GetTextFromID("2044"), last_maintenance == DateTime.MinValue ? "-" : last_maintenance.ToShortDateString() },
            };
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // Each row sits 26 pixels below the previous one, so the sixth row starts at
                // y=142, above the button at y=180.
                Controls.Add(new Label { Text = rows[i, 0], Bounds = new Rectangle(12, 12 + i * 26, 150, 20) });
                Controls.Add(new Label { Name = "lblValue" + i, Text = rows[i, 1], Bounds = new Rectangle(170, 12 + i * 26, 160, 20) });
            }
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(248, 180, 80, 28) };
            // Both Enter and Esc close the dialog with DialogResult.OK.
            AcceptButton = CancelButton = btnOk;
            Controls.Add(btnOk);
        }
    }
}
