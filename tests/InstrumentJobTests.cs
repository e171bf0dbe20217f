/*
 * Drives frmMain's menus, buttons and dialogs for the instrument jobs against the Analyzer on
 * bench 7. These cover connecting, saving and reading the configuration in the analyzer or a file,
 * the clock, the sensor and maintenance windows, resets, language, disconnecting and page
 * switching. The constructor only builds and shows the window, with COM1 as the port, and tests
 * that need the analyzer call Connect first. Checks read both the window's fields and
 * _analyzer.Memory at fixed addresses, such as the operator block at 0x40 and the maintenance
 * block at 0x1380. Dispose closes the communication before the form and disposes the bench last.
 */
using System;
using System.IO;
using System.Linq;
using AnalyzerSim;
using System.Windows.Forms;
using Galrelia;
using Xunit;

namespace Tests
{
    /// <summary>The instrument jobs from the main window, against the analyzer stand-in on bench 7.</summary>
    public class InstrumentJobTests : IDisposable
    {
        private readonly Analyzer _analyzer = new Analyzer();
        private readonly Bench _bench;
        private readonly frmMain _main;
        private readonly Dialogs _dialogs = new Dialogs();

        public InstrumentJobTests()
        {
            _bench = new Bench(7, _analyzer);
            // The same COM1 that AnalyzerTests opens, where that name is described as not listed
            // and leads to a search of the machine's ports.
            Galrelia.Properties.Settings.Default.ComPort = "COM1";
            _main = new frmMain();
            _main.Show();
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            // closed here, and not by the finalizer at the runner's exit, where Mono cannot abort its thread
            UI.Field<Communication>(_main, "_chemist_comm").Close();
            _main.Dispose();
            _bench.Dispose();
        }

        private void Connect()
        {
            UI.Click(UI.Menu(_main, "Comunicazione", "Apri"));
            // The same condition as AnalysisJobTests uses: version label 1.08 and state 1000,
            // within 60000 ms.
            Assert.True(UI.Pump(() => UI.Field<Label>(_main, "lblVersioneFW").Text == "1.08" && UI.Field<int>(_main, "_read_chemist_state") == 1000, 60000));
        }

        [Fact]
        public void Connect_FindsTheAnalyzerAndReadsItsConfiguration()
        {
            Connect();
            // Values the window shows once it has read the analyzer: state text, serial, first
            // operator, fuels 1 and 17, and autozero 60.
            Assert.Equal("Connesso", UI.Find<TextInput>(_main, "txtState").Text);
            Assert.Equal("A2612345", UI.Find<TextInput>(_main, "txtSeriale").Text);
            Assert.Equal("LUCA NERI", UI.Find<TextInput>(_main, "txtOperatore1").Text);
            Assert.Equal("Metano", UI.Find<TextInput>(_main, "txtNomeComb1").Text);
            Assert.Equal("Biogas", UI.Find<TextInput>(_main, "txtNomeComb17").Text);
            Assert.Equal("60", UI.Find<TextInput>(_main, "txtTempoAutozero").Text);
        }

        /// <summary>
        /// Its Serve reads one byte and writes nothing, so no probe on its port ever gets an
        /// answer.
        /// </summary>
        private sealed class Silent : SerialBench.DeviceSide
        {
            protected override void Serve() { ReadByte(); }
        }

        [Fact]
        public void Abort_WhileAPortIsProbed_ReleasesIt()
        {
            // Bench 5 holds the silent device and is disposed at the end of the block, after the
            // check.
            using (Bench silent = new Bench(5, new Silent()))
            {
                Galrelia.Properties.Settings.Default.ComPort = silent.Port;
                UI.Click(UI.Menu(_main, "Comunicazione", "Apri"));
                Communication comm = UI.Field<Communication>(_main, "_chemist_comm");
                // Waits up to 5000 ms until Communication's private _port is set, that is, until a
                // port has been taken for probing.
                Assert.True(UI.Pump(() => UI.Field<System.IO.Ports.SerialPort>(comm, "_port") != null, 5000));
                // The abort is the single Button of the single open frmWait, pressed directly.
                Application.OpenForms.OfType<frmWait>().Single().Controls.OfType<Button>().Single().PerformClick();
                // Checked with no wait: _port must already be null when the click returns.
                Assert.Null(UI.Field<System.IO.Ports.SerialPort>(comm, "_port"));
            }
        }
    
        private TextInput Text(string name)
        {
            return UI.Find<TextInput>(_main, name);
        }

        private bool Idle()
        {
            return UI.Field<int>(_main, "_read_chemist_state") == 1000;
        }

        [Fact]
        public void AutoConnect_ConnectsAtStart()
        {
            // AutoConnect is a shared setting, and the finally puts it back to false even when the
            // wait fails, so later windows are built without it.
            Galrelia.Properties.Settings.Default.AutoConnect = true;
            try
            {
                // A second frmMain beside _main. With AutoConnect set, showing it alone must bring
                // version 1.08 within 60000 ms, with no menu click.
                using (frmMain second = new frmMain())
                {
                    second.Show();
                    Assert.True(UI.Pump(() => UI.Field<Label>(second, "lblVersioneFW").Text == "1.08", 60000));
                    second.Close();
                }
            }
            finally
            {
                Galrelia.Properties.Settings.Default.AutoConnect = false;
            }
        }

        [Fact]
        public void Save_WritesTheChangedFieldsAndRefusesAnInvalidOne()
        {
            Connect();
            Text("txtTempoAutozero").Text = "90";
            Text("txtOperatore1").Text = "MARIA ROSSI";
            Text("txtSogliaAlarm1").Text = "150";
            Text("txtPres1").Text = "UNI 10389";
            // the instrument counts its hours meanwhile; the Norm rows at 0x1240 end at the Magg block
            _analyzer.Memory[0x1380 + 8] = 0x77;
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Configurazione salvata nello strumento."), 30000));
            // the operator block at 0x40: autozero is the ushort at offset 6
            Assert.Equal(90, BitConverter.ToUInt16(_analyzer.Memory, 0x40 + 6));
            Assert.Equal(0x77, _analyzer.Memory[0x1380 + 8]);
            // The 15-byte text at 0x1340 was not edited and must still read BENVENUTO.
            Assert.Equal("BENVENUTO", ChemistStruct.GetString(new ArraySegment<byte>(_analyzer.Memory, 0x1340, 15).ToArray()));

            // blanked fields, not saved, then read again from the instrument
            Text("txtTempoAutozero").Text = "";
            Text("txtOperatore1").Text = "";
            // No answers whatever the read asks, consistent with the blanked fields not being
            // saved.
            _dialogs.Answer = DialogResult.No;
            UI.Click(UI.Menu(_main, "File", "Leggi configurazione"));
            // Done when autozero shows the saved 90 again and the window is idle; the other fields
            // then hold what the first save wrote.
            Assert.True(UI.Pump(() => Text("txtTempoAutozero").Text == "90" && Idle(), 30000));
            Assert.Equal("MARIA ROSSI", Text("txtOperatore1").Text);
            Assert.Equal("150", Text("txtSogliaAlarm1").Text);

            _dialogs.Answer = DialogResult.Yes;
            // A byte-for-byte copy of the analyzer memory, compared after the refused save.
            byte[] before = (byte[])_analyzer.Memory.Clone();
            Text("txtTempoAutozero").Text = "abc";
            Text("txtOperatore2").Text = "NON SCRITTO";
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Tempo di autozero non valido."), 5000));
            // A further 1500 ms with a condition that never holds, so a late write would still
            // show up in the comparison.
            UI.Pump(() => false, 1500);
            // Memory is unchanged, so the valid txtOperatore2 was not written either: one invalid
            // field stops the whole save.
            Assert.Equal(before, _analyzer.Memory);

            // a disconnect asks to save first; the invalid field keeps the connection
            _dialogs.Messages.Clear();
            UI.Click(UI.Menu(_main, "Comunicazione", "Chiudi"));
            Assert.Contains("Tempo di autozero non valido.", _dialogs.Messages);
            Assert.True(UI.Field<Communication>(_main, "_chemist_comm").IsConnected);
        }

        [Fact]
        public void ConfigFile_IsSavedAndReadBack()
        {
            Connect();
            string file = Path.Combine(Path.GetTempPath(), "galrelia" + Guid.NewGuid().ToString("N") + ".cfg");
            _dialogs.FileName = file;
            UI.Click(UI.Menu(_main, "File", "Salva su file"));
            // No wait here: the file exists as soon as the click returns.
            Assert.True(File.Exists(file));
            Assert.Contains("Configurazione salvata su file.", _dialogs.Messages);

            // a draft inlet and a user fuel's phase beyond their lists are passed over, and the rest is read
            byte[] data = File.ReadAllBytes(file);
            // The test places the operator block, at 0x40 in the analyzer, at file offset 8 +
            // 0x40.
            int config = 8 + 0x40;
            // OffsetOf gives the byte offset of DraftExtInlet in the marshalled ConfigOperator.
            data[config + (int)System.Runtime.InteropServices.Marshal.OffsetOf(typeof(ChemistStruct.ConfigOperator), "DraftExtInlet")] = 9;
            // Record 16 of the 0x80-byte CoefUNI10389 records that begin 0x80 after the operator
            // block: 8 + 0x40 + 0x80 + 16 * 0x80 = 8 + 0x8C0, plus the offset of phase.
            data[config + 0x80 + 16 * 0x80 + (int)System.Runtime.InteropServices.Marshal.OffsetOf(typeof(ChemistStruct.CoefUNI10389), "phase")] = 3;
            File.WriteAllBytes(file, data);
            // Both fields are changed so the read has something to restore.
            Text("txtOperatore1").Text = "CAMBIATO";
            Text("txtSogliaAlarm1").Text = "999";
            UI.Click(UI.Menu(_main, "File", "Leggi da file"));
            // The rest is still loaded: operator 1 and threshold 1 come back from the file.
            Assert.Equal("LUCA NERI", Text("txtOperatore1").Text);
            Assert.Equal("100", Text("txtSogliaAlarm1").Text);

            // A file that is plain text, not a configuration, must give the message below.
            File.WriteAllText(file, "no configuration");
            UI.Click(UI.Menu(_main, "File", "Leggi da file"));
            Assert.Contains("Il file non è una configurazione valida.", _dialogs.Messages);
        }
    
        private static T Find<T>(Form form, string name) where T : Control
        {
            return UI.Find<T>(form, name);
        }

        [Fact]
        public void Clock_IsSynchronisedAndItsFormatKept()
        {
            Connect();
            _analyzer.ClockOffset = TimeSpan.FromHours(-5);
            // In the clock dialog: synchronise with the PC, choose the USA format and close with
            // OK.
            _dialogs.OnDialog = form =>
            {
                form.Controls.OfType<Button>().First(b => b.Text == "Sincronizza con il PC").PerformClick();
                form.Controls.OfType<RadioButton>().First(r => r.Text.StartsWith("USA")).Checked = true;
                form.DialogResult = DialogResult.OK;
            };
            UI.Click(UI.Menu(_main, "Strumenti", "Orologio"));
            // After the sync the offset must be under 5 s either way.
            Assert.True(Math.Abs(_analyzer.ClockOffset.TotalSeconds) < 5);
            Assert.True(Galrelia.Properties.Settings.Default.TimeUS);
            Assert.Equal(0, UI.Field<ComboBox>(_main, "cmbClockEU").SelectedIndex);
        }

        [Fact]
        public void SensorAndMaintenanceData_AreShown()
        {
            Connect();
            // Four texts from two dialogs, compared together at the end.
            string[] shown = new string[4];
            _dialogs.OnDialog = form =>
            {
                // Row 1 of listSensori, its third and fourth columns.
                ListView list = Find<ListView>(form, "listSensori");
                shown[0] = list.Items[1].SubItems[2].Text;
                shown[1] = list.Items[1].SubItems[3].Text;
                form.Close();
            };
            UI.Click(UI.Menu(_main, "Strumenti", "Dati sensori"));
            // The handler is replaced before the second dialog opens.
            _dialogs.OnDialog = form =>
            {
                shown[2] = Find<Label>(form, "lblValue4").Text;
                shown[3] = Find<Label>(form, "lblValue5").Text;
                form.Close();
            };
            UI.Click(UI.Menu(_main, "Strumenti", "Dati di manutenzione"));
            // CO and 260311 come from the sensor list; 342h 56min and the date, in the culture's
            // short format, come from the maintenance window.
            Assert.Equal(new[] { "CO", "260311", "342h 56min", new DateTime(2026, 6, 15).ToShortDateString() }, shown);
        }

        [Fact]
        public void MaintenanceResetsAndErrorReset_AreWritten()
        {
            Connect();
            Button resetErrors = UI.Field<Button>(_main, "btnResetNMI");
            Assert.True(resetErrors.Enabled);
            // Checked right after the click with no wait, so the status word is written during the
            // click itself.
            resetErrors.PerformClick();
            // the status word of the maintenance block at 0x1380 + 12
            Assert.Equal(0xFFFF, BitConverter.ToUInt16(_analyzer.Memory, 0x1380 + 12));
            // The results of these two buttons are checked only after Salva modifiche.
            UI.Field<Button>(_main, "btnUpdateManutenzione").PerformClick();
            UI.Field<Button>(_main, "btnUpdateManutenzioneTime").PerformClick();
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Configurazione salvata nello strumento."), 30000));
            // Today's date is stored as day, month and years since 2000, one byte each, at 0x1381.
            Assert.Equal(new byte[] { (byte)DateTime.Today.Day, (byte)DateTime.Today.Month, (byte)(DateTime.Today.Year - 2000) }, new ArraySegment<byte>(_analyzer.Memory, 0x1381, 3));
            // The int at 0x1380 + 8, which Save_WritesTheChangedFieldsAndRefusesAnInvalidOne uses
            // as the instrument's hour count, is back to 0.
            Assert.Equal(0, BitConverter.ToInt32(_analyzer.Memory, 0x1380 + 8));
        }

        [Fact]
        public void FactoryReset_RestoresTheAnalyzerAndReadsItAgain()
        {
            Connect();
            Text("txtTempoAutozero").Text = "90";
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => BitConverter.ToUInt16(_analyzer.Memory, 0x40 + 6) == 90 && Idle(), 30000));
            // each reset is read back whole, with no communication error
            for (int i = 0; i < 3; i++)
            {
                // Each round sets 90 again in the window, so only a completed reset followed by a
                // full read can bring back 60.
                Text("txtTempoAutozero").Text = "90";
                UI.Click(UI.Menu(_main, "Strumenti", "Ripristina valori di fabbrica"));
                Assert.True(UI.Pump(() => Text("txtTempoAutozero").Text == "60" && Idle(), 30000));
            }
            // 60 is the autozero shown right after connecting, and the analyzer holds it again.
            Assert.Equal(60, BitConverter.ToUInt16(_analyzer.Memory, 0x40 + 6));
            Assert.True(UI.Field<Communication>(_main, "_chemist_comm").IsConnected);
            Assert.DoesNotContain("Errore di comunicazione con lo strumento.", _dialogs.Messages);
        }

        [Fact]
        public void InstrumentLanguage_ChangesTheFuelNames()
        {
            Connect();
            ComboBox language = UI.Field<ComboBox>(_main, "cmbLingua");
            // Index 1 of cmbLingua; the fuel names must be read again in English within 20000 ms.
            language.SelectedIndex = 1;
            Assert.True(UI.Pump(() => Text("txtNomeComb1").Text == "Natural gas", 20000));
            Assert.Equal("Diesel oil", Text("txtNomeComb5").Text);
        }

        [Fact]
        public void Disconnect_AsksToSaveAndCloses()
        {
            Connect();
            Text("txtOperatore3").Text = "NON SALVATO";
            // No declines the save question, so the unsaved change in txtOperatore3 is dropped.
            _dialogs.Answer = DialogResult.No;
            UI.Click(UI.Menu(_main, "Comunicazione", "Chiudi"));
            Assert.Contains("Ci sono modifiche non salvate. Salvarle nello strumento?", _dialogs.Messages);
            Assert.True(UI.Pump(() => Text("txtState").Text == "Non connesso", 5000));
            Assert.False(UI.Field<Communication>(_main, "_chemist_comm").IsConnected);
        }

        [Fact]
        public void PageButtonsAndMenus_ShowTheirPagesAndTheCustomerLevelLocksTheServiceTexts()
        {
            Connect();
            // Buttons and pages are paired by index.
            string[] buttons = { "btnConfig", "btnTesti", "btnCombustibili", "btnAllarmi", "btnAnalisi", "btnInfo" };
            string[] pages = { "groupConfigurazione", "groupTesti", "groupCombustibili", "groupAllarmi", "groupAnalisi", "groupInfoDispositivo" };
            for (int i = 0; i < buttons.Length; i++)
            {
                // OnClick is protected, so it is called on each UserButton through reflection.
                UI.Field<UserButton>(_main, buttons[i]).GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(UI.Field<UserButton>(_main, buttons[i]), new object[] { EventArgs.Empty });
                // In Windows Forms, index 0 of Controls is the front of the z-order, so each page
                // must be the front child of its parent.
                Assert.Equal(pages[i], _main.Controls.Find(pages[i], true)[0].Parent.Controls[0].Name);
            }
            UI.Click(UI.Menu(_main, "Finestre", "Combustibili"));
            Assert.Equal("groupCombustibili", UI.Find<GroupBox>(_main, "groupCombustibili").Parent.Controls[0].Name);
            // groupBox8 holds the service texts: at this customer level it must be visible but
            // disabled.
            GroupBox serviceTexts = UI.Field<GroupBox>(_main, "groupBox8");
            Assert.True(serviceTexts.Visible);
            Assert.False(serviceTexts.Enabled);
        }
    }
}
