using System;
using System.Threading;
using Wm15FwUpdateDll;

namespace Wm15Example
{
    /// <summary>
    /// Updates a WM15 module on the given port from a firmware file three times: synchronously,
    /// asynchronously with UpdateFirmwareChanged printing each line, then through the COM entry
    /// point in Utils (which strips '/', '.' and '\' from the port name).
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Wm15Example.exe <port> <firmware file>");
                return 2;
            }
            string port = args[0], firmware = args[1];
            ManualResetEvent done = new ManualResetEvent(false);
            ApplicationModel.Instance.UpdateFirmwareChanged += (s, e) =>
            {
                Console.WriteLine((e.ReplaceLastRow ? "  " : "") + e.Info);
                if (!e.IsUpdating)
                    done.Set();
            };

            Console.WriteLine("== ApplicationModel.SyncStartUpdateFirmwareProcedure");
            Console.WriteLine("Result: " + ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(port, firmware));

            Console.WriteLine("== ApplicationModel.AsyncStartUpdateFirmwareProcedureWithEvent");
            ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(port, firmware);
            done.WaitOne();
            Thread.Sleep(500);

            Console.WriteLine("== Utils.SyncWm15StartUpdateFirmwareProcedureUcs");
            bool result = Utils.SyncWm15StartUpdateFirmwareProcedureUcs(port, firmware);
            Console.WriteLine("Result: " + result);
            return result ? 0 : 1;
        }
    }
}
