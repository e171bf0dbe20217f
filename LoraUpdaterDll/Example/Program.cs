using System;
using System.Threading;
using LoraUpdaterDll;

namespace LoraExample
{
    /// <summary>
    /// Updates a LoRa module on the given port from a HEX file three times: synchronously without
    /// SIN, asynchronously with a notifier and the SIN given, then through the COM entry point in
    /// Utils with the SIN and the read-back check. Every progress line is printed.
    /// </summary>
    class Program : IStatusNotifier
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public void NotifyEventStatus(LoraUpdaterEventArgs evtArgs)
        {
            Console.WriteLine((evtArgs.ReplaceLastRow ? "  " : "") + evtArgs.Info);
            if (evtArgs.Info.Contains("SUCCESSFULLY") || evtArgs.Info.Contains("ERROR ON FIRMWARE UPDATE"))
                _done.Set();
        }

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: LoraExample.exe <port> <firmware.hex> [sin1 sin2 sin3]");
                return 2;
            }
            string port = args[0], firmware = args[1];
            byte sin1 = args.Length > 4 ? byte.Parse(args[2]) : (byte)1;
            byte sin2 = args.Length > 4 ? byte.Parse(args[3]) : (byte)2;
            byte sin3 = args.Length > 4 ? byte.Parse(args[4]) : (byte)3;
            Program notifier = new Program();
            ApplicationModel.Instance.UpdateFirmwareChanged += (s, e) => notifier.NotifyEventStatus(e);

            Console.WriteLine("== ApplicationModel.SyncStartUpdateFirmwareProcedure, without SIN");
            ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(port, firmware, 0, 0, 0, false, Utils.Device.LoRa, true);

            Console.WriteLine("== ApplicationModel.AsyncStartUpdateFirmwareProcedureWithEvent, with SIN");
            ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(port, firmware, sin1, sin2, sin3, true, Utils.Device.LoRa, false, notifier);
            notifier._done.WaitOne();

            Console.WriteLine("== Utils.SyncStartUpdateFirmwareProcedure, with SIN and read-back");
            bool result = Utils.SyncStartUpdateFirmwareProcedure(port, firmware, sin1, sin2, sin3, true, (byte)Utils.Device.LoRa, true);
            Console.WriteLine("Result: " + result);
            return result ? 0 : 1;
        }
    }
}
