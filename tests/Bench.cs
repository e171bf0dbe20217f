using System;
using System.Diagnostics;
using System.IO;
using SerialBench;

namespace Tests
{
    /// <summary>
    /// A serial test bench for one test: stubs/SerialBench/start.sh makes the port /dev/ttyUSB(n),
    /// and the device stand-in answers in this process on the device side.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        /// <summary>
        /// The scripts are looked up under this folder, one level above the test binaries.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public readonly string Port;
        private readonly int _number;
        private readonly DeviceSide _device;

        public Bench(int number, DeviceSide device)
        {
            _number = number;
            _device = device;
            // This must come before device.Start, because Start opens the device path that
            // start.sh makes.
            Port = Script("start.sh");
            device.Start("/tmp/serialbench" + number);
        }

        private string Script(string name)
        {
            // The bench number is passed as the script's only argument, for example "start.sh 7"
            // for bench 7.
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "SerialBench", name) + " " + _number);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Only the first line of output is kept. If the script prints nothing, ReadLine
                // gives null, so Port is null.
                string output = process.StandardOutput.ReadLine();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Script("stop.sh");
            _device.Stop();
        }
    }
}
