using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Finestra di attesa: titolo, messaggio, avanzamento (automatico o impostato) e pulsante di
    /// interruzione. Le proprietà si possono impostare anche da un altro thread.
    /// </summary>
    public class frmWait : Form
    {
        public delegate void _on_abort();
        /// <summary>
        /// Alzato dal pulsante di interruzione, prima che la finestra si chiuda
        /// </summary>
        public event _on_abort OnAbort;

        private Label lblMessage = new Label();
        private ProgressBar progress = new ProgressBar();
        private Button btnAbort = new Button();
        private bool _searching_device;
        private LangID _language_manager;

        public frmWait(frmMain main)
        {
            Owner = main;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 130);
            lblMessage.SetBounds(12, 12, 356, 40);
            progress.SetBounds(12, 56, 356, 20);
            progress.Maximum = 100;
            btnAbort.SetBounds(144, 88, 92, 28);
            _language_manager = main.LanguageManager;
            btnAbort.Text = _language_manager.GetTextFromID("2000");
            btnAbort.Click += new EventHandler(btnAbort_Click);
            Controls.AddRange(new Control[] { lblMessage, progress, btnAbort });
        }

        private void Run(MethodInvoker action)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        public string Title
        {
            set { Run(delegate { Text = value; }); }
        }

        public string Message
        {
            set { Run(delegate { lblMessage.Text = value; }); }
        }

        /// <summary>
        /// Avanzamento 0-100
        /// </summary>
        public int Progress
        {
            set { Run(delegate { progress.Value = Math.Max(0, Math.Min(100, value)); }); }
        }

        /// <summary>
        /// L'avanzamento scorre da solo, senza un valore
        /// </summary>
        public bool AutoProgress
        {
            set { Run(delegate { progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks; }); }
        }

        /// <summary>
        /// La finestra attende la ricerca dello strumento: il pulsante annulla la ricerca
        /// </summary>
        public bool SearchingDevice
        {
            get { return _searching_device; }
            set
            {
                _searching_device = value;
                Run(delegate { btnAbort.Text = _language_manager.GetTextFromID(value ? "2001" : "2000"); });
            }
        }

        public void HideProgress()
        {
            Run(delegate { progress.Visible = false; });
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            if (OnAbort != null)
                OnAbort();
            Close();
        }
    }
}
