/*
 * Runs a firmware update over a connection port as a fixed sequence of RequestManager steps: load
 * the firmware file, erase, wait for the erase, download, then send the boot command. The sync
 * entry point runs this sequence on the caller's thread and returns its result. The async entry
 * point runs it on a new thread and discards the result, so callers see progress only through the
 * notifier. That notifier defaults to this singleton and its UpdateFirmwareChanged event. Each run
 * builds its own RequestManager, so the one shared instance holds no per-update state.
 */
using System;
using System.Threading;

namespace Wm15FwUpdateDll
{
    public class ApplicationModel : IStatusNotifier
    {
        public event EventHandler<Wm15FwUpdateEventArgs> UpdateFirmwareChanged;

        public void NotifyEventStatus(Wm15FwUpdateEventArgs evtArgs)
        {
            // The async path uses this instance as notifier when none is given, so there may be
            // no subscriber.
            UpdateFirmwareChanged?.Invoke(this, evtArgs);
        }

        private static ApplicationModel _instance;

        /// <summary>
        /// The static constructor runs once before the type is first used, so Instance is never
        /// null.
        /// </summary>
        static ApplicationModel()
        {
            if (_instance == null)
                _instance = new ApplicationModel();
        }

        public static ApplicationModel Instance
        {
            get
            {
                return _instance;
            }
        }

        private ApplicationModel()
        {

        }

        public RequestManager Master { get; }

        public bool SyncStartUpdateFirmwareProcedure(string connectionPort, string firmwarePath)
        {


            return UcsFwUpdate(connectionPort, firmwarePath);

        }

        public void AsyncStartUpdateFirmwareProcedureWithEvent(string connectionPort, string firmwarePath, IStatusNotifier notifier = null)
        {

            Thread t = new Thread(() => UcsFwUpdate(connectionPort, firmwarePath, notifier ?? this));
            t.Start();
        }

        /// <summary>
        /// Stops at the first step that returns false, closing the port and returning false, so
        /// later steps are skipped.
        /// </summary>
        private bool UcsFwUpdate(string connectionPort, string firmwarePath, IStatusNotifier notifier = null)
        {
            RequestManager master = new RequestManager(connectionPort, notifier);

            if (!master.Step3_LoadFirmware(firmwarePath))
            {
                master.CloseComPort();
                master = null;
                return false;
            }


            if (!master.Step4_EraseEEprom())
            {
                master.CloseComPort();
                master = null;
                return false;
            }

            if (!master.Step5_WaitErase(40))
            {
                master.CloseComPort();
                master = null;
                return false;
            }

            if (!master.Step6_DownloadFirmware(connectionPort, firmwarePath))
            {
                master.CloseComPort();
                master = null;
                return false;
            }

            if (!master.Step7_BootCommand())
            {
                master.CloseComPort();
                master = null;
                return false;
            }


            master.CloseComPort();
            master = null;



            // On success, waits 3000 ms after the port is closed and only then returns true.
            Thread.Sleep(3000);
                
            return true;

        }
    }


}
