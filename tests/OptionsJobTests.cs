/*
 * Exercises the main window's options, model and retailer lists, language, update, licence, about
 * and help jobs through their menu items. Modal dialogs are answered by a handler, and the texts
 * of message boxes are recorded. Each test gets a freshly shown window from the constructor, and
 * Dispose closes the window's communication object before disposing it. State that outlives a
 * test, such as the database file, stored settings, update.info and registry keys, is saved and
 * restored or reset in finally blocks. Instrument tests run against a simulated analyzer on a
 * bench port, and the update test runs a local FTP server process and reads the updater's log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Galrelia;
using Xunit;

namespace Tests
{
    /// <summary>The program's options, update, licence, about and help jobs from their menu items.</summary>
    public class OptionsJobTests : IDisposable
    {
        private readonly frmMain _main;
        /// <summary>
        /// Set OnDialog before a menu click that opens a dialog. The handler receives the shown
        /// form and closes it. Messages collects the texts of the message boxes shown.
        /// </summary>
        private readonly Dialogs _dialogs = new Dialogs();

        public OptionsJobTests()
        {
            _main = new frmMain();
            _main.Show();
            // Pumps messages for half a second so the window's startup work runs before a test
            // begins.
            UI.Pump(() => false, 500);
        }

        /// <summary>
        /// Runs after each test, because xUnit creates a new instance of the class for every test.
        /// </summary>
        public void Dispose()
        {
            _dialogs.Dispose();
            // closed here, and not by the finalizer at the runner's exit, where Mono cannot abort its thread
            UI.Field<Communication>(_main, "_chemist_comm").Close();
            _main.Dispose();
        }

        /// <summary>A key pressed on a control, through the message loop's steps.</summary>
        private static void Key(Control control, Keys key)
        {
            // 0x100 is WM_KEYDOWN, and the key code travels in wParam.
            Message message = Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            // PreProcessMessage handles dialog and command keys such as Enter or Delete in a grid.
            // When it does not, the message goes to the control's protected WndProc through
            // reflection, as a message loop would deliver it.
            if (!control.PreProcessMessage(ref message))
                typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(control, new object[] { message });
        }

        /// <summary>A name typed in a cell of the grid and ended with Enter.</summary>
        private static void Type(DataGridView grid, int row, string text)
        {
            // The cell is made current and put into edit mode first, because EditingControl exists
            // only while a cell is being edited.
            grid.CurrentCell = grid.Rows[row].Cells[0];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            // Enter commits the edit, which adds a row when the text was typed in the new-row
            // line.
            Key(grid.EditingControl, Keys.Enter);
        }

        [Fact]
        public void Models_AreAddedInTheGridSavedAndTheCombosFollowAfterARestart()
        {
            // The database file is copied before the dialog changes it and written back in
            // finally, so later tests see the original models.
            byte[] saved = File.ReadAllBytes(_main._db_name);
            bool retailersReadOnly = false;
            _dialogs.OnDialog = form =>
            {
                DataGridView grid = (DataGridView)form.Controls.Find("gridModelli", false)[0];
                grid.Focus();
                // Adds a model in the new row and renames row 1. It then selects row 2 and deletes
                // it with the Delete key.
                Type(grid, grid.NewRowIndex, "Chemist 500");
                Type(grid, 1, "Chemist 410");
                grid.CurrentCell = grid.Rows[2].Cells[0];
                grid.Rows[2].Selected = true;
                Key(grid, Keys.Delete);
                retailersReadOnly = ((DataGridView)form.Controls.Find("gridRetailers", false)[0]).ReadOnly;
                form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            };
            try
            {
                // Selects row 1 before opening the dialog, so the renamed model's text shows
                // whether the selection survives the rename.
                UI.Field<ComboBox>(_main, "cmbModel").SelectedIndex = 1;
                UI.Click(UI.Menu(_main, "Strumenti", "Modelli e rivenditori"));
                UI.Pump(() => false, 500);
                string[] expected = { "Chemist 400B", "Chemist 410", "Chemist 500" };
                Assert.Equal(expected, UI.Field<ComboBox>(_main, "cmbModel").Items.Cast<Galrelia.Data.Models.ModelliRow>().Select(r => r.Nome).ToArray());
                // the model chosen before stays chosen
                Assert.Equal("Chemist 410", UI.Field<ComboBox>(_main, "cmbModel").Text);
                // below the distributor level the retailers stay as they are
                Assert.True(retailersReadOnly);
                // A new window reloads from the saved database, which shows the changes were
                // stored and not only displayed.
                using (frmMain restarted = new frmMain())
                {
                    restarted.Show();
                    UI.Pump(() => false, 500);
                    Assert.Equal(expected, UI.Field<ComboBox>(restarted, "cmbModel").Items.Cast<Galrelia.Data.Models.ModelliRow>().Select(r => r.Nome).ToArray());
                    Assert.Equal(2, UI.Field<ComboBox>(restarted, "cmbRetailer").Items.Count);
                }
            }
            finally
            {
                File.WriteAllBytes(_main._db_name, saved);
            }
        }

        [Fact]
        public void ProgramLanguage_SwitchesEveryTextAndKeepsTheChoices()
        {
            using (new Bench(7, new AnalyzerSim.Analyzer()))
            {
                UI.Click(UI.Menu(_main, "Comunicazione", "Apri"));
                // Waits up to a minute for the simulated analyzer to report firmware 1.08 and for
                // the read state to reach 1000, so the instrument's values are loaded before the
                // language changes.
                Assert.True(UI.Pump(() => UI.Field<Label>(_main, "lblVersioneFW").Text == "1.08" && UI.Field<int>(_main, "_read_chemist_state") == 1000, 60000));
                _dialogs.OnDialog = form =>
                {
                    ListView list = form.Controls.OfType<ListView>().Single();
                    list.Items.Cast<ListViewItem>().Single(i => i.Text == "English").Selected = true;
                    // Setting DialogResult closes the modal language dialog with English chosen.
                    form.DialogResult = DialogResult.OK;
                };
                UI.Click(UI.Menu(_main, "Strumenti", "Lingua"));
                Assert.Equal(new[] { "File", "Communication", "Windows", "Tools", "Help" },
                    _main.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                Assert.Equal("Device information", UI.Find<GroupBox>(_main, "groupInfoDispositivo").Text);
                UserButton connect = UI.Field<UserButton>(_main, "btnConnect");
                Assert.Equal(new[] { "Connect", "Disconnect" }, new[] { connect.OffText, connect.OnText });
                Assert.Equal("Analysis", UI.Field<ListView>(_main, "listAnalisi").Columns[4].Text);
                // the lists read from the instrument change language and keep what was chosen
                Assert.Equal("Low", UI.Find<ComboBox>(_main, "cmbBuzzer").Text);
                Assert.Equal("Normal", UI.Find<ComboBox>(_main, "cmbModelloScontrino").Text);
                Assert.Equal("Draught", UI.Find<ComboBox>(_main, "cmbAlarm5").Text);
                Assert.Equal("hPa", UI.Find<ComboBox>(_main, "cmbUM5").Text);
                Assert.Equal("Unit of measure O2", UI.Field<Label>(_main, "lblUnita1").Text);
                // a new language is no change to save
                Assert.False((bool)typeof(frmMain).GetMethod("CheckFieldModified", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_main, new object[] { _main }));
            }
        }

        [Fact]
        public void CommunicationOptions_AreStoredAndReopenThePort()
        {
            using (Bench bench = new Bench(7, new AnalyzerSim.Analyzer()))
            {
                _dialogs.OnDialog = form =>
                {
                    // The first combo holds the port and the last the baud rate, and the simulated
                    // port must be among the offered items.
                    ComboBox port = form.Controls.OfType<ComboBox>().First();
                    Assert.Contains(bench.Port, port.Items.Cast<string>());
                    port.Text = bench.Port;
                    form.Controls.OfType<ComboBox>().Last().SelectedItem = 19200;
                    form.Controls.OfType<CheckBox>().Single().Checked = true;
                    form.DialogResult = DialogResult.OK;
                };
                try
                {
                    UI.Click(UI.Menu(_main, "Comunicazione", "Opzioni"));
                    // The stored values are read back from the settings right after the dialog
                    // closes.
                    Assert.Equal(bench.Port, Galrelia.Properties.Settings.Default.ComPort);
                    Assert.True(Galrelia.Properties.Settings.Default.AutoConnect);
                    // The firmware version appears only after the port is reopened with the new
                    // options and the analyzer answers.
                    Assert.True(UI.Pump(() => UI.Field<Label>(_main, "lblVersioneFW").Text == "1.08", 60000));
                }
                finally
                {
                    // Settings are saved to disk, so they are put back and saved again to keep
                    // later runs from connecting automatically at 19200.
                    Galrelia.Properties.Settings.Default.AutoConnect = false;
                    Galrelia.Properties.Settings.Default.BaudRate = 9600;
                    Galrelia.Properties.Settings.Default.Save();
                }
            }
        }

        [Fact]
        public void GeneralOptions_StoreTheAutomaticUpdateCheck()
        {
            _dialogs.OnDialog = form =>
            {
                form.Controls.OfType<CheckBox>().Single().Checked = true;
                form.DialogResult = DialogResult.OK;
            };
            try
            {
                UI.Click(UI.Menu(_main, "Strumenti", "Opzioni generali"));
                Assert.True(Galrelia.Properties.Settings.Default.Autoupdate);
            }
            finally
            {
                // Reset so that automatic update checks stay off in later runs.
                Galrelia.Properties.Settings.Default.Autoupdate = false;
                Galrelia.Properties.Settings.Default.Save();
            }
        }

        /// <summary>Debian's FTP server on this machine, serving dir, stopped by process id.</summary>
        private static Process FtpServer(string dir)
        {
            // Output is redirected so the server's logging does not mix with the test's.
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -u galrelia -P galrelia -d " + dir) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Polls a TCP connection to port 21 for up to 10 s until the server accepts it. A
            // refused connection raises SocketException, and the poll returns false.
            Assert.True(UI.Pump(() => { try { using (new TcpClient("127.0.0.1", 21)) return true; } catch (SocketException) { return false; } }, 10000));
            return server;
        }

        [Fact]
        public void Update_DownloadsTheNewerVersionAndStartsTheUpdater()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ftp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "updates"));
            // Fills 100 000 bytes from a seeded Random, so the downloaded copy can be compared
            // byte for byte.
            byte[] setup = new byte[100000];
            new Random(1).NextBytes(setup);
            // The number in the file name is the version. The first search offers no update while
            // only 150 is on the server.
            File.WriteAllBytes(Path.Combine(dir, "updates", "Galrelia0000000150.exe"), setup);
            string log = Path.Combine(Application.StartupPath, "update.log");
            File.Delete(log);
            Process server = FtpServer(dir);
            try
            {
                // only an older version on the server
                _main.SearchUpdate(false);
                Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Nessun aggiornamento disponibile."), 20000));

                // a search ends a second after its message
                Assert.True(UI.Pump(() => UI.Field<Update>(_main, "_update") == null, 5000));
                // Adds a newer version, 201, beside 150.
                File.WriteAllBytes(Path.Combine(dir, "updates", "Galrelia0000000201.exe"), setup);
                // Captured by the handler so the give-up timer can cancel the dialog.
                Form options = null;
                _dialogs.OnDialog = form =>
                {
                    // the options stay open while the update runs; they close with the program
                    options = form;
                    form.Controls.OfType<Button>().First(b => b.Text == "Controlla ora").PerformClick();
                };
                // The options dialog stays open while the update runs. After 30 s the timer
                // cancels it, so the modal click returns and the test goes on.
                Timer giveUp = new Timer { Interval = 30000 };
                giveUp.Tick += delegate { giveUp.Stop(); options.DialogResult = DialogResult.Cancel; };
                giveUp.Start();
                UI.Click(UI.Menu(_main, "Strumenti", "Opzioni generali"));
                giveUp.Dispose();
                // The offer names the newer version found on the server.
                Assert.Contains("È disponibile un aggiornamento del programma.\r\nVersione 201", _dialogs.Messages);
                // update.exe's arguments: the downloaded file, as a path under Mono, and the program;
                // update.exe is another process, its log is there once it has run
                Assert.True(UI.Pump(() => File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine), 20000));
                Assert.Equal(new[] { "$TMPUPD/update.dat", "EJ.exe" }, File.ReadAllLines(log)[0].Split(' '));
                // The downloaded file matches the served one byte for byte.
                Assert.Equal(setup, File.ReadAllBytes(Path.Combine(Application.StartupPath, "$TMPUPD", "update.dat")));
                // After starting the updater, the program closes its main window.
                Assert.True(UI.Pump(() => _main.IsDisposed, 5000));
            }
            finally
            {
                // The server is killed in every case, since it would otherwise keep holding port
                // 21.
                server.Kill();
            }
        }

        [Fact]
        public void Update_WithAWrongHost_SaysItCannotConnect()
        {
            string info = Path.Combine(Application.StartupPath, "update.info");
            string saved = File.ReadAllText(info);
            // Points update.info at an address where no server listens, and finally restores the
            // file.
            File.WriteAllText(info, saved.Replace("127.0.0.1", "127.0.0.2"));
            try
            {
                _main.SearchUpdate(false);
                Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Impossibile collegarsi al server degli aggiornamenti."), 30000));
            }
            finally
            {
                File.WriteAllText(info, saved);
            }
        }

        [Fact]
        public void Unlock_RefusesAWrongLicenceAndTheLevelStaysCustomer()
        {
            string publicKey = null;
            _dialogs.OnDialog = form =>
            {
                // Reads the public key shown and enters an invalid licence in the only editable
                // box. It then confirms with OK and cancels so the dialog closes.
                publicKey = form.Controls.Find("txtPublicKey", false)[0].Text;
                form.Controls.OfType<TextBox>().Single(t => !t.ReadOnly).Text = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                form.DialogResult = DialogResult.Cancel;
            };
            UI.Click(UI.Menu(_main, "Aiuto", "Sblocca"));
            // The key shown equals the one from a fresh LicenseClass, so it does not depend on the
            // window's own instance.
            Assert.Equal(new LicenseClass.LicenseClass().GetPublicKey(), publicKey);
            Assert.Contains("Licenza rifiutata.", _dialogs.Messages);
            Assert.Equal(frmMain.SECURITYLEVEL.CLIENTE, UI.Field<frmMain.SECURITYLEVEL>(_main, "_security_level"));
            // No licence value is stored after the refusal.
            Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Galrelia\MOD400").GetValue("License"));
        }

        [Fact]
        public void About_ShowsNameAndVersion()
        {
            string version = null;
            _dialogs.OnDialog = form =>
            {
                version = form.Controls.Find("lblVersion", false)[0].Text;
                // Closing the form from the handler ends the modal About dialog.
                form.Close();
            };
            UI.Click(UI.Menu(_main, "Aiuto", "Informazioni su"));
            Assert.Equal("Versione 2.0.0.0", version);
        }

        [Fact]
        public void Guide_OpensWithAReaderAndOtherwiseSaysSo()
        {
            // Removing the Acrobat Reader key leaves no PDF reader recorded, so the guide reports
            // that none is installed.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Adobe").DeleteSubKeyTree("Acrobat Reader", false);
            UI.Click(UI.Menu(_main, "Aiuto", "Guida"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Nessun lettore PDF installato."), 5000));
            // An empty key is enough for the program to treat a reader as installed.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Adobe\Acrobat Reader").Close();
            try
            {
                // Cleared so that only messages from the second click count.
                _dialogs.Messages.Clear();
                UI.Click(UI.Menu(_main, "Aiuto", "Guida"));
                UI.Pump(() => false, 1000);
                Assert.Empty(_dialogs.Messages);
                // The guide's PDF lies under the program's startup folder.
                Assert.True(File.Exists(Path.Combine(Application.StartupPath, "Help", "Help.pdf")));
            }
            finally
            {
                // The key is removed again so the registry returns to its earlier state.
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Adobe", true).DeleteSubKeyTree("Acrobat Reader", false);
            }
        }
    }
}
