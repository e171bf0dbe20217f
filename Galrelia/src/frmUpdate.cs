/*
 * A small progress box, with no control box, for searching and downloading an update. Its only
 * button calls update.Abort and does not close the form. SetMessage and SetValue can be called
 * from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Avanzamento della ricerca e dello scaricamento di un aggiornamento; Interrompi lo annulla
    /// </summary>
    public class frmUpdate : Form
    {
        private Label lblMessage = new Label();
        private ProgressBar progress = new ProgressBar();

        public frmUpdate(frmMain main, Update update)
        {
            Text = main.LanguageManager.GetTextFromID("1200");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 120);
            lblMessage.SetBounds(12, 12, 336, 20);
            progress.SetBounds(12, 40, 336, 20);
            Button btnAbort = new Button { Text = main.LanguageManager.GetTextFromID("2000"), Bounds = new Rectangle(134, 78, 92, 28) };
            btnAbort.Click += delegate { update.Abort(); };
            Controls.AddRange(new Control[] { lblMessage, progress, btnAbort });
        }

        public void SetMessage(string message)
        {
            // From another thread, BeginInvoke queues the same call on the UI thread and returns
            // without waiting for it to run.
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(delegate { SetMessage(message); }));
            else
                lblMessage.Text = message;
        }

        public void SetValue(int value)
        {
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(delegate { SetValue(value); }));
            else
                progress.Value = Math.Max(0, Math.Min(100, value));
        }
    }
}
