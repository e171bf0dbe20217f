using System;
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
        public void ReplyWithWrongCrc_IsNotTaken()
        {
            // the trademark byte; the corrupted reply carries another value in its place
            _analyzer.CorruptReplies = 1;
            Assert.Equal(new byte[] { 127 }, _comm.ReadPage(48, 1));
            Assert.Equal(0, _analyzer.CorruptReplies);
        }
    }
}
