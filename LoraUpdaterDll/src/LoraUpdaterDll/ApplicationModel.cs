using System;
using System.Threading;
using Microsoft.Win32;

namespace LoraUpdaterDll
{
    /// <summary>
    /// Singleton front end for the updater. It also acts as the default IStatusNotifier, raising
    /// UpdateFirmwareChanged for each status message.
    /// </summary>
    public class ApplicationModel : IStatusNotifier
    {
        #region public events

        public event EventHandler<LoraUpdaterEventArgs> UpdateFirmwareChanged;
        public void NotifyEventStatus(LoraUpdaterEventArgs evtArgs)
        {
            // The handler runs on the thread that sends the notice, which is the worker thread in
            // the async variants. UI subscribers must marshal the call themselves.
            UpdateFirmwareChanged?.Invoke(this, evtArgs);
        }

        #endregion

        #region Constructor

        //we're using a singleton design pattern, so it's private
        static ApplicationModel _instance;

        //have to add this to make it thread safe
        static ApplicationModel()
        {
            if (_instance == null) _instance = new ApplicationModel();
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

        #endregion

        #region Public Properties

        public RequestManager Master
        {
            get;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Metodo asincrono per avviare l'aggiornamento del firmware di un target LoRa.
        /// </summary>
        /// <param name="selectedPort"></param>
        /// <param name="firmwarePath"></param>
        /// <param name="sin1"></param>
        /// <param name="sin2"></param>
        /// <param name="sin3"></param>
        /// <param name="sinenable"></param>
        /// <param name="device"></param>
        /// <param name="checkFirmwareDownload"></param>
        public void AsyncStartUpdateFirmwareProcedure(string selectedPort,string firmwarePath,
             byte sin1, byte sin2, byte sin3, bool sinenable, Utils.Device device,bool checkFirmwareDownload)
        {
            // No notifier is passed, so progress messages from this variant do not reach
            // UpdateFirmwareChanged. Only the failure banner does, because StartUpdateFirmware
            // raises it directly.
            System.Threading.Thread asyncThread = new System.Threading.Thread(()=>StartUpdateFirmware(selectedPort,firmwarePath,sin1,sin2,sin3,sinenable,device,checkFirmwareDownload, null));
            asyncThread.Start();
        }

        /// <summary>
        /// Metodo sincrono per avviare l'aggiornamento del firmware di un target LoRa.
        /// </summary>
        /// <param name="selectedPort"></param>
        /// <param name="firmwarePath"></param>
        /// <param name="sin1"></param>
        /// <param name="sin2"></param>
        /// <param name="sin3"></param>
        /// <param name="sinenable"></param>
        /// <param name="device"></param>
        /// <param name="checkFirmwareDownload"></param>
        public bool SyncStartUpdateFirmwareProcedure(string selectedPort, string firmwarePath,
              byte sin1, byte sin2, byte sin3, bool sinenable, Utils.Device device, bool checkFirmwareDownload)
        {
            return StartUpdateFirmware(selectedPort, firmwarePath, sin1, sin2, sin3, sinenable, device, checkFirmwareDownload, null);
        }

        /// <summary>
        /// Metodo asincrono per avviare l'aggiornamento del firmware di un target LoRa.
        /// Logging a disposizione delle applicazioni che supportano la ricezione di eventi.
        /// </summary>
        /// <param name="selectedPort"></param>
        /// <param name="firmwarePath"></param>
        /// <param name="sin1"></param>
        /// <param name="sin2"></param>
        /// <param name="sin3"></param>
        /// <param name="sinenable"></param>
        /// <param name="device"></param>
        /// <param name="checkFirmwareDownload"></param>
        public void AsyncStartUpdateFirmwareProcedureWithEvent(string selectedPort, string firmwarePath,
             byte sin1, byte sin2, byte sin3, bool sinenable, Utils.Device device, bool checkFirmwareDownload, IStatusNotifier notifier = null)
        {
            // Falls back to this instance, so subscribers to UpdateFirmwareChanged get the
            // messages when no notifier is given.
            System.Threading.Thread asyncThread = new System.Threading.Thread(() => StartUpdateFirmware(selectedPort, firmwarePath, sin1, sin2, sin3, sinenable, device, checkFirmwareDownload,
                    notifier ?? this));
            asyncThread.Start();
        }

        private bool StartUpdateFirmware(string selectedPort, string firmwarePath,
                        byte sin1, byte sin2, byte sin3, bool sinenable, Utils.Device device, bool checkFirmwareDownload, 
                        IStatusNotifier notifier)
        {
            RequestManager master = new RequestManager(notifier);
            master.NotifyEventStatus(@"----------------------------------------------------------------------------------------", true, false);
            master.NotifyEventStatus(@"-----------------------------------Starting update------------------------------------", true, false);
            master.NotifyEventStatus(@"----------------------------------------------------------------------------------------", true, false);
            bool result = false;
            // With sinenable set, the SIN bytes and the device go to the update procedure.
            // Otherwise the overload without them runs. Both use 115200 baud, even parity and one
            // stop bit.
            if (sinenable)
            {
                master.NotifyEventStatus(device.ToString() + " update, SIN " + sin1.ToString() + "." + sin2.ToString() + "." + sin3.ToString(), true, false);
                result = master.UpdateFirmwareLoraProcedure(selectedPort, firmwarePath, sin1, sin2, sin3, device, checkFirmwareDownload, 115200, System.IO.Ports.Parity.Even, System.IO.Ports.StopBits.One);                

            }
            else
            {
                master.NotifyEventStatus(" UWPA UPDATE", true, false);
                result = master.UpdateFirmwareLoraProcedure(selectedPort, firmwarePath, checkFirmwareDownload, 115200, System.IO.Ports.Parity.Even, System.IO.Ports.StopBits.One);
            }
            if (result == true)
            {
                master.NotifyEventStatus(@"----------------------------------------------------------------------------------------", false, false);
                master.NotifyEventStatus(@"---------------------FIRMWARE UPDATE SUCCESSFULLY---------------------------", false, false);
                master.NotifyEventStatus(@"----------------------------------------------------------------------------------------", false, false);
            }
            else
            {
                // These messages go to the notifier passed in, or to this instance's event when
                // there is none.
                (notifier ?? this).NotifyEventStatus(new LoraUpdaterEventArgs { Info = @"----------------------------------------------------------------------------------------", IsUpdating = false });
                (notifier ?? this).NotifyEventStatus(new LoraUpdaterEventArgs { Info = @"---------------------------ERROR ON FIRMWARE UPDATE----------------------------", IsUpdating = false });
                (notifier ?? this).NotifyEventStatus(new LoraUpdaterEventArgs { Info = @"----------------------------------------------------------------------------------------", IsUpdating = false });
            }

            return result;
        }
        #endregion
    }
}
