using System;
using System.IO;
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
            Galrelia.Properties.Settings.Default.ComPort = "COM1";
            _main = new frmMain();
            _main.Show();
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            _main.Dispose();
            _bench.Dispose();
        }

        private void Connect()
        {
            UI.Click(UI.Menu(_main, "Comunicazione", "Apri"));
            Assert.True(UI.Pump(() => UI.Field<Label>(_main, "lblVersioneFW").Text == "1.08" && UI.Field<int>(_main, "_read_chemist_state") == 1000, 60000));
        }

        [Fact]
        public void Connect_FindsTheAnalyzerAndReadsItsConfiguration()
        {
            Connect();
            Assert.Equal("Connesso", UI.Find<TextInput>(_main, "txtState").Text);
            Assert.Equal("A2612345", UI.Find<TextInput>(_main, "txtSeriale").Text);
            Assert.Equal("LUCA NERI", UI.Find<TextInput>(_main, "txtOperatore1").Text);
            Assert.Equal("Metano", UI.Find<TextInput>(_main, "txtNomeComb1").Text);
            Assert.Equal("Biogas", UI.Find<TextInput>(_main, "txtNomeComb17").Text);
            Assert.Equal("60", UI.Find<TextInput>(_main, "txtTempoAutozero").Text);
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
        public void Save_WritesTheChangedFieldsAndRefusesAnInvalidOne()
        {
            Connect();
            Text("txtTempoAutozero").Text = "90";
            Text("txtOperatore1").Text = "MARIA ROSSI";
            Text("txtSogliaAlarm1").Text = "150";
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Configurazione salvata nello strumento."), 30000));
            // the operator block at 0x40: autozero is the ushort at offset 6
            Assert.Equal(90, BitConverter.ToUInt16(_analyzer.Memory, 0x40 + 6));

            Text("txtTempoAutozero").Text = "";
            Text("txtOperatore1").Text = "";
            UI.Click(UI.Menu(_main, "File", "Leggi configurazione"));
            Assert.True(UI.Pump(() => Text("txtTempoAutozero").Text == "90" && Idle(), 30000));
            Assert.Equal("MARIA ROSSI", Text("txtOperatore1").Text);
            Assert.Equal("150", Text("txtSogliaAlarm1").Text);

            byte[] before = (byte[])_analyzer.Memory.Clone();
            Text("txtTempoAutozero").Text = "abc";
            Text("txtOperatore2").Text = "NON SCRITTO";
            UI.Click(UI.Menu(_main, "File", "Salva modifiche"));
            Assert.True(UI.Pump(() => _dialogs.Messages.Contains("Tempo di autozero non valido."), 5000));
            UI.Pump(() => false, 1500);
            Assert.Equal(before, _analyzer.Memory);
        }

        [Fact]
        public void ConfigFile_IsSavedAndReadBack()
        {
            Connect();
            string file = Path.Combine(Path.GetTempPath(), "galrelia" + Guid.NewGuid().ToString("N") + ".cfg");
            _dialogs.FileName = file;
            UI.Click(UI.Menu(_main, "File", "Salva su file"));
            Assert.True(File.Exists(file));
            Assert.Contains("Configurazione salvata su file.", _dialogs.Messages);

            Text("txtOperatore1").Text = "CAMBIATO";
            UI.Click(UI.Menu(_main, "File", "Leggi da file"));
            Assert.Equal("LUCA NERI", Text("txtOperatore1").Text);

            File.WriteAllText(file, "no configuration");
            UI.Click(UI.Menu(_main, "File", "Leggi da file"));
            Assert.Contains("Il file non è una configurazione valida.", _dialogs.Messages);
        }
    }
}
