/*
 * Drives a firmware update of a microcontroller reached through an FTDI USB-serial adapter. The
 * adapter's pins are toggled into boot mode through the FTDI driver class and the handle is
 * released. The STM32F10xxx class then talks to the bootloader over the named COM port: a
 * readout-protect command, a readout-unprotect command, then writing the Intel HEX image with an
 * optional read-back. Finally the adapter switches the target to run mode. Progress text goes to
 * the optional IStatusNotifier throughout, which is the only state the class keeps.
 */
using FTD2XX_NET;
using STM32F10xxx_Programming;
using System;
using System.IO.Ports;

namespace LoraUpdaterDll
{
    public class RequestManager
    {
        /// <summary>
        /// Receiver for progress messages; may be null, in which case NotifyEventStatus drops them.
        /// </summary>
        IStatusNotifier _notifier;

        public RequestManager(IStatusNotifier notifier)
        {
            _notifier = notifier;
        }       

        /// <summary>
        /// Stamps the three SIN bytes into a temporary copy of the HEX file and flashes that copy;
        /// the file at fwPath is only read.
        /// </summary>
        public bool UpdateFirmwareLoraProcedure(string selectedPort, string fwPath, byte sin1, byte sin2, byte sin3, Utils.Device device, bool checkFirmwareDownload, int baudRate = 115200, Parity parity = Parity.Even, StopBits stopBits = StopBits.One)
        {
            string sinFwPath = CreateFWwithSIN(fwPath, sin1, sin2, sin3, device);
            return UpdateFirmwareLoraProcedure(selectedPort, sinFwPath, checkFirmwareDownload, baudRate, parity, stopBits);
        }

        /// <summary>
        /// Runs boot, protect, boot, unprotect, boot, download, run in that order. Only the
        /// download result decides the return value. If the adapter cannot be opened, the FTDI
        /// helpers report it and return without throwing, and the sequence goes on.
        /// </summary>
        public bool UpdateFirmwareLoraProcedure(string selectedPort, string fwPath, bool checkFirmwareDownload, int baudRate = 115200, Parity parity = Parity.Even, StopBits stopBits = StopBits.One)
        {
            //FTDI boot mode
            FTDI myDevice = OpenFTDI(selectedPort);
            EnterBootMode(myDevice);
            // The FTDI handle is closed before each STM32F10xxx session opens the adapter by its
            // COM port name, and reopened for every later mode change.
            CloseFTDI(myDevice);

            // Each half-second pause separates a pin change from the next serial session.
            System.Threading.Thread.Sleep(500);

            //Abilitazione protezione
            EnableWriteProtection(selectedPort, fwPath, baudRate, parity, stopBits);

            myDevice = OpenFTDI(selectedPort);
            EnterBootMode(myDevice);
            CloseFTDI(myDevice);
            System.Threading.Thread.Sleep(500);

            //Disabilitazione protezione
            DisableWriteProtection(selectedPort, fwPath, baudRate, parity, stopBits);

            myDevice = OpenFTDI(selectedPort);
            EnterBootMode(myDevice);
            CloseFTDI(myDevice);
            System.Threading.Thread.Sleep(500);

            //Download firmware
            bool result = DownloadFirmwareV2(selectedPort, fwPath, baudRate, parity, stopBits, checkFirmwareDownload);
            // On failure the run-mode switch below is skipped.
            if (!result) { NotifyEventStatus("Something wrong...", true); return false; }

            System.Threading.Thread.Sleep(500);

            myDevice = OpenFTDI(selectedPort);
            EnterRunMode(myDevice);
            CloseFTDI(myDevice);
            System.Threading.Thread.Sleep(500);

            return true;
        }            

        #region FTDI Functions          
        /// <summary>
        /// Same pin sequence as EnterBootMode except that RTS is driven false and there is no
        /// leading pause. A null or closed handle is only reported, never thrown.
        /// </summary>
        private void EnterRunMode(FTDI myDevice)
        {
            NotifyEventStatus("Enter Run Mode", true);

            if (myDevice == null) { NotifyEventStatus("FTDI null", true); return; }

            if (!myDevice.IsOpen) { NotifyEventStatus("Open status not ok", true); return; }
            else NotifyEventStatus("Open status ok", true);

            myDevice.SetBitMode(0xF0, 0x20);
            System.Threading.Thread.Sleep(100);            
            myDevice.SetRTS(false);
            System.Threading.Thread.Sleep(100);
            myDevice.SetBitMode(0xFF, 0x20);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Finds the FTDI device whose COM port name equals selectedPort, reopens it by serial
        /// number and sets 9600 baud, 8 data bits, one stop bit, no parity. Every failed step
        /// notifies and returns null, so callers must tolerate null. The returned handle is open
        /// and must be handed to CloseFTDI.
        /// </summary>
        private FTDI OpenFTDI(string selectedPort, bool setCBUS0 = false)
        {  
            NotifyEventStatus("Opening FTDI device", true);
            uint ftdi_dev_num = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            FTDI myDevice = new FTDI();

            // Get num dev
            ftStatus = myDevice.GetNumberOfDevices(ref ftdi_dev_num);
            if (ftStatus == FTDI.FT_STATUS.FT_OK){NotifyEventStatus("Number of FTDI devices: " + ftdi_dev_num.ToString(), true);}
            else { NotifyEventStatus("Failed to get number of devices (error " + ftStatus.ToString() + ")", true); return null; }

            // Zero devices counts as failure, so null is returned before any array is built.
            if (ftdi_dev_num == 0) { NotifyEventStatus("Failed to get number of devices (error " + ftStatus.ToString() + ")", true); return null; }

            FTDI.FT_DEVICE_INFO_NODE[] dev_info = new FTDI.FT_DEVICE_INFO_NODE[ftdi_dev_num];
            string SerialNumber = string.Empty;
          
            ftStatus = myDevice.GetDeviceList(dev_info);
            // Each candidate is opened just long enough to ask its COM port name. The comparison
            // is exact and case-sensitive, and the first match wins because of the break.
            foreach (var el in dev_info)
            {             
                FTDI.FT_STATUS stato = myDevice.OpenBySerialNumber(el.SerialNumber);
                string altro = "";
                FTDI.FT_STATUS stato2 = myDevice.GetCOMPort(out altro);
                if (stato2 == FTDI.FT_STATUS.FT_OK)
                {
                    if (altro.Equals(selectedPort))
                    {
                        // The match is closed here and reopened by serial number below, so the
                        // loop ends with every candidate closed.
                        myDevice.Close();
                        SerialNumber = el.SerialNumber;
                        break;
                    }                  
                }
                if (myDevice.IsOpen) myDevice.Close();
            }

            // Reached when no device reports the requested port, including when every GetCOMPort
            // call fails.
            if (SerialNumber.Equals(string.Empty)) { NotifyEventStatus("No port found", true); return null; }

            // Open the device
            ftStatus = myDevice.OpenBySerialNumber(SerialNumber);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to open device (error " + ftStatus.ToString() + ")", true); return null; }

            // Set baud
            ftStatus = myDevice.SetBaudRate(9600);
            // This fixed setup applies only to the handle used for pin toggling; the bootloader
            // session uses the baudRate, parity and stopBits given to STM32F10xxx.
            if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to set Baud rate (error " + ftStatus.ToString() + ")", true); return null; }

            // Set the data characteristics
            ftStatus = myDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to set data characteristics (error " + ftStatus.ToString() + ")", true); return null; }
          
            if (setCBUS0)
            {
                // Configure CBUS0 to SLEEP#
                ushort ux = 0x0808;
                ftStatus = myDevice.WriteEEPROMLocation(0x0D, ux);
                if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to write CBUS0 Setting (error " + ftStatus.ToString() + ")", true); return null; }

                // Configure device & Peripheral Control to SLEEP#
                ftStatus = myDevice.ReadEEPROMLocation(0x05, ref ux);
                if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to read Device & Peripheral Control Setting (error " + ftStatus.ToString() + ")", true); return null; }
                NotifyEventStatus("Device & Peripheral Control: " + ux.ToString(), true);

                //set bit 10 to 1
                ux |= 0x0400;
                ftStatus = myDevice.WriteEEPROMLocation(0x05, ux);
                if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to write Device & Peripheral Control Setting (error " + ftStatus.ToString() + ")", true); return null; }
                NotifyEventStatus("Device & Peripheral Control: " + ux.ToString(), true);

                // Refresh CheckSum
                ftStatus = myDevice.WriteEEPROMLocation(0x7f, CalculateCheckSum(myDevice));
                // CalculateCheckSum reads the EEPROM back after the two writes above, so the
                // stored checksum covers the new values.
                if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to write checksum (error " + ftStatus.ToString() + ")", true); return null; }
            }

            return myDevice;
        }

        /// <summary>
        /// Calls SetBitMode with one mask, sets RTS true, then calls SetBitMode with a second mask,
        /// pausing 100 ms around each step. A null or closed handle only produces a notification.
        /// </summary>
        private void EnterBootMode(FTDI myDevice)
        {
            NotifyEventStatus("Enter Boot Mode", true);

            if (myDevice == null) { NotifyEventStatus("FTDI null", true); return; }

            if (!myDevice.IsOpen) { NotifyEventStatus("Open status not ok", true); return; }
            else NotifyEventStatus("Open status ok", true);


            System.Threading.Thread.Sleep(100);
            myDevice.SetBitMode(0xF0, 0x20);
            System.Threading.Thread.Sleep(100);
            myDevice.SetRTS(true);
            System.Threading.Thread.Sleep(100);
            myDevice.SetBitMode(0xFF, 0x20);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Accepts the null that a failed OpenFTDI returns and only reports it; a failed close is
        /// reported, not thrown.
        /// </summary>
        private void CloseFTDI(FTDI myDevice)
        {
            NotifyEventStatus("Closing FTDI device", true);
            if (myDevice == null) { NotifyEventStatus("FTDI null", true); return; }
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            ftStatus = myDevice.Close();
            if (ftStatus != FTDI.FT_STATUS.FT_OK) { NotifyEventStatus("Failed to close FTDI device (error " + ftStatus.ToString() + ")", true); return; }
        }
        #endregion FTDI Functions

        #region Protection
        /// <summary>
        /// Opens its own STM32F10xxx session on the COM port, runs Boot and then the
        /// readout-protect command, and closes the session on every path.
        /// </summary>
        private bool EnableWriteProtection(string selectedPort, string fwPath, int baudRate, Parity parity, StopBits stopBits)
        {
            NotifyEventStatus("Abilitazione protezione lettura", true);

            STM32F10xxx stm = new STM32F10xxx(selectedPort, baudRate, parity, stopBits, 5);
            bool b = stm.Boot();
            if (!b) { stm.CloseConnection(); return false; }

            b = stm.ReadoutProtect_Command();
            if (!b) { stm.CloseConnection(); return false; }

            stm.CloseConnection();
            return true;
        }

        /// <summary>
        /// Mirrors EnableWriteProtection with the readout-unprotect command; returns false if Boot
        /// or the command fails.
        /// </summary>
        private bool DisableWriteProtection(string selectedPort, string fwPath, int baudRate, Parity parity, StopBits stopBits)
        {
            NotifyEventStatus("Disabilitazione protezione lettura", true);

            STM32F10xxx stm = new STM32F10xxx(selectedPort, baudRate, parity, stopBits, 5);
            bool b = stm.Boot();
            if (!b) { stm.CloseConnection(); return false; }

            b = stm.ReadoutUnprotect_Command();
            if (!b) { stm.CloseConnection(); return false; }

            stm.CloseConnection();
            return true;
        }
        #endregion Protection

        #region Firmware
        /// <summary>
        /// Copies the HEX file line by line to Temp\TempFirmware.hex under the current working
        /// directory. Every line that starts with the device's record prefix is replaced by a newly
        /// built data record holding the three SIN bytes. The temporary file is overwritten on each
        /// call, and its path is returned.
        /// </summary>
        private string CreateFWwithSIN(string fwPath, byte sin1, byte sin2, byte sin3, Utils.Device device)
        {
            string binFolder = System.IO.Directory.GetCurrentDirectory() + "\\Temp\\";
            string newFWpath = binFolder + "TempFirmware.hex";
            byte[] bytes = new byte[8];

            if (!System.IO.Directory.Exists(binFolder))
            {
                System.IO.Directory.CreateDirectory(binFolder);
            }

            if (System.IO.File.Exists(newFWpath))
            {
                System.IO.File.Delete(newFWpath);
            }

            System.IO.Directory.CreateDirectory(binFolder);

            string whatIWantToReplace = "NONE";
            


            //Creo il primo byte dei bytes
            switch (device)
            {
                // For LoRa the record is byte count 03, address 00CC, type 00 (data), then the
                // three SIN bytes; the matched prefix covers only count and address, not type.
                case Utils.Device.LoRa:
                    {
                        bytes[0] = 0x03;
                        bytes[1] = 0x00;
                        bytes[2] = 0xCC;
                        bytes[3] = 0x00;
                        bytes[4] = sin1;
                        bytes[5] = sin2;
                        bytes[6] = sin3;
                        whatIWantToReplace = ":0300CC";
                        break;
                    }
                // Dali2 and any other enum value use address FFF0 instead.
                case Utils.Device.Dali2:
                default:
                    {
                        bytes[0] = 0x03;
                        bytes[1] = 0xFF;
                        bytes[2] = 0xF0;
                        bytes[3] = 0x00;
                        bytes[4] = sin1;
                        bytes[5] = sin2;
                        bytes[6] = sin3;
                        whatIWantToReplace = ":03FFF0";
                        break;
                    }
            }

            //Calcolo il checksum
            var sum = (byte)0;
            // The checksum is the two's complement of the byte sum, and byte arithmetic wraps on
            // overflow. LoRa with SINs 01 02 03: 03+00+CC+00+01+02+03 = D5, ~D5 = 2A, plus one is
            // 2B. Dali2 with the same SINs sums to 1F8, which wraps to F8, giving 08.
            for (int n = 0; n < 7; n++) sum += bytes[n];
            sum = (byte)~sum;
            sum++;
            // BitConverter gives upper-case pairs joined by dashes, which are stripped, so the
            // LoRa example becomes :0300CC000102032B.
            bytes[7] = sum;

            //Converto in stringa
            string Value = ":" + (BitConverter.ToString(bytes).Replace("-", ""));

            //Apro lo stream del fw stock
            var reader = new System.IO.StreamReader(fwPath);

            //Apro lo stream del nuovo fw
            System.IO.StreamWriter writer = new System.IO.StreamWriter(newFWpath);

            //Leggo ogni riga di testo
            while (!reader.EndOfStream)
            {
                string testo = reader.ReadLine();
                // A matching line is replaced whole, so its old data and checksum are dropped; all
                // other lines are copied unchanged.
                if (testo.StartsWith(whatIWantToReplace))
                {
                    //Scrivo nel nuovo fw
                    writer.WriteLine(Value);
                }
                else
                {
                    //Scrivo nel nuovo fw
                    writer.WriteLine(testo);
                }
            }

            //Chiudo gli stream
            reader.Close();
            // The writer is closed before the path is returned, so the flashing step reads a
            // complete file.
            writer.Close();

            //return dell'indirizzo del nuovo fw
            return newFWpath;
        }

        /// <summary>
        /// Parses the HEX file into the session's ByteMap and StartAddress before Boot, since the
        /// write below uses both. It writes that map with progress reported to the notifier and
        /// reads memory back only when checkFirmwareDownload is set. Any failed step closes the
        /// session and returns false.
        /// </summary>
        private bool DownloadFirmwareV2(string selectedPort, string fwPath, int baudRate, Parity parity, StopBits stopBits, bool checkFirmwareDownload)
        {
            NotifyEventStatus("Downloading FW " + fwPath, true);

            STM32F10xxx stm = new STM32F10xxx(selectedPort, baudRate, parity, stopBits, 5);

            bool b = stm.ConvertFromINTEL_hex(fwPath);
            if (!b) { stm.CloseConnection(); return false; }

            b = stm.Boot();
            if (!b) { stm.CloseConnection(); return false; }

            b = stm.WriteMemory_Procedure(stm.ByteMap, stm.StartAddress, _notifier);
            if (!b) { stm.CloseConnection(); return false; }

            if (checkFirmwareDownload)
            {
                b = stm.ReadEntireMemory_Procedure(stm.ByteMap, stm.StartAddress, _notifier);
                if (!b) { stm.CloseConnection(); return false; }
            }
            stm.CloseConnection();
            return true;
        }         
        #endregion Firmware

        /// <summary>
        /// Computes the EEPROM checksum: starting from AAAA, each word is XORed in and the result
        /// rotated left by one bit.
        /// </summary>
        private ushort CalculateCheckSum(FTDI myDevice)
        {
            ushort crc = 0xAAAA;
            ushort DataVal = 0x0000;
            ushort CrcVal = 0x0000;
            ushort eepromVal = 0x0000;
            ushort eepromSize = 0x7F;

            NotifyEventStatus("This program calculates the checksum of an FT-X series chip", true);

            // Open the device 
            if (!myDevice.IsOpen) NotifyEventStatus("Open status not ok", true);
            else NotifyEventStatus("Open status ok", true);

            // Create EEPROM baed Checksum
            DataVal = 0x0000;

            // Read all valid cells and skip the checksum cell so we start with cell 0 and end with cell 126
            for (DataVal = 0; DataVal < eepromSize; )
            {
                // Cells 00 to 11 are read, then the index jumps to 40 and runs to 7E, 81 words in
                // all; 7F, where the result is stored, is never read.
                FTDI.FT_STATUS ftStatus = myDevice.ReadEEPROMLocation(DataVal, ref eepromVal);
                CrcVal = (ushort)(eepromVal ^ crc);
                // The shift pair is a 16-bit rotate: CrcVal 8001 becomes 0003.
                crc = (ushort)((CrcVal << 1) | (CrcVal >> 15));

                DataVal++;
                if (DataVal == 0x12)
                    DataVal = 0x40; //jump to the user area
            }
            return crc;
        }

        /// <summary>
        /// Wraps each message in a new LoraUpdaterEventArgs and drops it if there is no notifier.
        /// Every call in this class passes isUpdating as true.
        /// </summary>
        public void NotifyEventStatus(string dataToNotify, bool isUpdating, bool replaceLastRow = false)
        {
            if (_notifier != null) _notifier.NotifyEventStatus(new LoraUpdaterEventArgs() { Info = dataToNotify, IsUpdating = isUpdating, ReplaceLastRow = replaceLastRow });
        }

    }
}
