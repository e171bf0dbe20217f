// Part of the serial test bench (stubs/SerialBench): the device side of the pseudo-terminal pair,
// on which the device stand-ins read and answer the bytes that the program sends.
using System;
using System.IO;
using System.Threading;

namespace SerialBench
{
    public abstract class DeviceSide
    {
        private FileStream _in, _out;
        private Thread _thread;
        private volatile bool _stop;

        /// <summary>Opens the device side (a path that start.sh made) and answers on a thread.</summary>
        public void Start(string devicePath)
        {
            _in = new FileStream(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _out = new FileStream(devicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _thread = new Thread(() =>
            {
                try { while (!_stop) Serve(); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            _in.Dispose();
            _out.Dispose();
        }

        /// <summary>Reads and answers one request.</summary>
        protected abstract void Serve();

        protected byte ReadByte()
        {
            int b = _in.ReadByte();
            if (b < 0)
                throw new IOException("device side closed");
            return (byte)b;
        }

        protected byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
                data[i] = ReadByte();
            return data;
        }

        protected void Write(params byte[] data)
        {
            _out.Write(data, 0, data.Length);
            _out.Flush();
        }

        /// <summary>When set, the stand-in writes what it holds to this file after a change.</summary>
        public string DumpFile;

        /// <summary>
        /// Runs a stand-in as a program until it is killed: the device side as first argument, the
        /// dump file as an optional second one.
        /// </summary>
        protected static void Run(DeviceSide device, string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: " + device.GetType().Name + ".exe <device side of the bench> [dump file]");
                return;
            }
            if (args.Length > 1)
                device.DumpFile = args[1];
            device.Start(args[0]);
            device._thread.Join();
        }
    }
}
