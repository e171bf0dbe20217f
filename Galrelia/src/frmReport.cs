using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Rapporto di un'analisi, disegnato da UserReport nella lingua del programma
    /// </summary>
    public class frmReport : Form
    {
        private UserReport _report = new UserReport();

        public frmReport(frmMain main)
        {
            Text = main.LanguageManager.GetTextFromID("1113");
            StartPosition = FormStartPosition.CenterParent;
            // UserReport disegna la colonna della media fino a x 950
            ClientSize = new Size(980, 640);
            AutoScroll = true;
            _report.Location = new Point(0, 0);
            _report.Size = new Size(960, 1100);
            _report.SetLanguage(main.LanguageManager.Language);
            Controls.Add(_report);
        }

        public UserReport Report { get { return _report; } }
    }
}
