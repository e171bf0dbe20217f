using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AnalyzerSim;
using Galrelia;
using Xunit;

namespace Tests
{
    /// <summary>Communication and ChemistStruct against the analyzer stand-in on bench 7.</summary>
    public class AnalyzerTests : IDisposable
    {
        private readonly Analyzer _analyzer = new Analyzer();
        private readonly Bench _bench;
        private readonly Communication _comm = new Communication();

        public AnalyzerTests()
        {
            _bench = new Bench(7, _analyzer);
            // a port name that is not listed, so the search pings the machine's ports in turn
            _comm.Open("COM1", 9600);
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!(_comm.IsConnected && _comm.PortFound) && DateTime.Now < end)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            _comm.Close();
            _bench.Dispose();
        }

        [Fact]
        public void Open_FindsTheAnalyzerAndReadsItsConfiguration()
        {
            Assert.True(_comm.IsConnected);
            Assert.Equal(_bench.Port, _comm.CurrentComPort);
            ChemistStruct data = new ChemistStruct();
            Assert.True(data.ChemistConfigNoOperatorRead(_comm));
            Assert.True(data.ChemistConfigRead(_comm));
            Assert.Equal("Chemist 400B", data.model);
            Assert.Equal("A2612345", data.nseriale);
            Assert.Equal("1.08", data.firmware);
            Assert.Equal(60, data.Autozero);
            Assert.True(data.ChemistCoefUNI10389Read(_comm, 0));
            Assert.Equal("Metano", data.GetNomiCombustibili()[0]);
            Assert.True(data.ChemistStringOperatorRead(_comm));
            Assert.Equal("LUCA NERI", data.GetOperators()[0]);
            Assert.True(data.ChemistConfAllarmRead(_comm));
            Assert.True(data.SensoriRead(_comm, 0x11, 1));
            Assert.Equal((byte)ChemistStruct.SENSOR_GAS_TYPE.SENS_GAS_NAME_CO, data._Sensore[1].gas_type);
        }

        [Fact]
        public void ConfigWrite_IsReadBackChanged()
        {
            ChemistStruct data = new ChemistStruct();
            Assert.True(data.ChemistConfigNoOperatorRead(_comm));
            Assert.True(data.ChemistConfigRead(_comm));
            data.Autozero = 90;
            Assert.True(data.ChemistConfigWrite(_comm));

            ChemistStruct read = new ChemistStruct();
            Assert.True(read.ChemistConfigNoOperatorRead(_comm));
            Assert.True(read.ChemistConfigRead(_comm));
            Assert.Equal(90, read.Autozero);
        }

        [Fact]
        public void PlantAnalysisAndLanguages_AreTheAnalyzers()
        {
            byte[] buffer;
            Assert.True(_comm.ReadPlantAnalysis(2, out buffer));
            ChemistStruct.PLANT plant = new ChemistStruct.PLANT();
            CopyStruct<ChemistStruct.PLANT>.ByteToStruct(ref plant, buffer);
            Assert.Equal("BIANCHI SRL", ChemistStruct.GetString(plant.name));
            Assert.Equal(28, plant.date.day);

            List<Communication.LinguaDispositivo> languages = new List<Communication.LinguaDispositivo>();
            Assert.True(_comm.ReadLingueDispositivo(languages));
            Assert.Equal(new[] { "ITALIANO", "ENGLISH" }, languages.ConvertAll(l => l.Lingua).ToArray());
            byte[] fuels;
            Assert.True(_comm.ReadCombustibiliLingua(1, out fuels));
            Assert.Equal("Natural gas", ChemistStruct.GetString(fuels.Skip(3).Take(18).ToArray()));
        }

        [Fact]
        public void ReplyWithWrongCrc_IsNotTaken()
        {
            // the trademark byte; the corrupted reply carries another value in its place
            _analyzer.CorruptReplies = 1;
            Assert.Equal(new byte[] { 127 }, _comm.ReadPage(48, 1));
            Assert.Equal(0, _analyzer.CorruptReplies);
        }
    }
}
