/*
 * Starts the main window and checks its Italian menus, its pages and the customer security level.
 * It then opens a connection with no instrument attached and aborts it from the wait dialog. Both
 * tests pump the message loop until a condition holds or a timeout runs out.
 */
using System.Linq;
using System.Windows.Forms;
using Galrelia;
using Xunit;

namespace Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Start_ShowsMenusPagesAndTextsAtCustomerLevel()
        {
            // no licence stored: the program starts at the customer level
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Galrelia\MOD400").DeleteValue("License", false);
            using (frmMain main = new frmMain())
            {
                main.Show();
                // The state box reads "Non connesso" once startup has finished.
                Assert.True(UI.Pump(() => UI.Find<TextInput>(main, "txtState").Text == "Non connesso", 5000));
                Assert.Equal(new[] { "File", "Comunicazione", "Finestre", "Strumenti", "Aiuto" },
                    main.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                foreach (string page in new[] { "groupInfoDispositivo", "groupConfigurazione", "groupTesti", "groupCombustibili", "groupAllarmi", "groupAnalisi" })
                    Assert.NotNull(UI.Find<GroupBox>(main, page));
                Assert.True(UI.Find<GroupBox>(main, "groupInfoDispositivo").Visible);
                Assert.Equal("Informazioni strumento", UI.Find<GroupBox>(main, "groupInfoDispositivo").Text);
                // The security level is read from the form's private field.
                Assert.Equal(frmMain.SECURITYLEVEL.CLIENTE, UI.Field<frmMain.SECURITYLEVEL>(main, "_security_level"));
                Assert.Equal("Chemist 400B", UI.Find<ComboBox>(main, "cmbModel").Text);
                main.Close();
            }
        }
    
        [Fact]
        public void Connect_WithNoInstrument_CanBeAborted()
        {
            // This is the stored port that the Apri menu item opens, and no instrument answers on
            // it in this test.
            Galrelia.Properties.Settings.Default.ComPort = "COM1";
            using (Dialogs dialogs = new Dialogs())
            using (frmMain main = new frmMain())
            {
                main.Show();
                UI.Click(UI.Menu(main, "Comunicazione", "Apri"));
                frmWait wait = Application.OpenForms.OfType<frmWait>().Single();
                // Lets the connection attempt run for 1.5 s before the wait dialog's only button
                // aborts it.
                UI.Pump(() => false, 1500);
                wait.Controls.OfType<Button>().Single().PerformClick();
                // Waits for the wait dialog to close and for the state to read not connected
                // again.
                Assert.True(UI.Pump(() => !Application.OpenForms.OfType<frmWait>().Any() && UI.Find<TextInput>(main, "txtState").Text == "Non connesso", 5000));
                Assert.False(UI.Field<Communication>(main, "_chemist_comm").IsConnected);
                main.Close();
            }
        }
    }
}
