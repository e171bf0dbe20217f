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
                Assert.True(UI.Pump(() => UI.Find<TextInput>(main, "txtState").Text == "Non connesso", 5000));
                Assert.Equal(new[] { "File", "Comunicazione", "Finestre", "Strumenti", "Aiuto" },
                    main.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                foreach (string page in new[] { "groupInfoDispoistivo", "groupConfigurazione", "groupTesti", "groupCombustibili", "groupAllarmi", "groupAnalisi" })
                    Assert.NotNull(UI.Find<GroupBox>(main, page));
                Assert.True(UI.Find<GroupBox>(main, "groupInfoDispoistivo").Visible);
                Assert.Equal("Informazioni strumento", UI.Find<GroupBox>(main, "groupInfoDispoistivo").Text);
                Assert.Equal(frmMain.SECURITYLEVEL.CLIENTE, UI.Field<frmMain.SECURITYLEVEL>(main, "_security_level"));
                Assert.Equal("Chemist 400B", UI.Find<ComboBox>(main, "cmbModel").Text);
                main.Close();
            }
        }
    }
}
