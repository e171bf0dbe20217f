using System;
using System.Windows.Forms;

namespace Galrelia
{
    static class Program
    {
        /// <summary>
        /// Avvio del programma: la finestra principale
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
