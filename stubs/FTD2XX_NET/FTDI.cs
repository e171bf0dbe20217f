// Stand-in for the FTDI D2XX driver's .NET wrapper (FTD2XX_NET.FTDI), which needs the Windows
// driver and a USB bridge. Only the members that LoraUpdaterDll's RequestManager calls are here.
// Every serial port of this machine (SerialPort.GetPortNames) is reported as one FTDI bridge whose
// serial number and COM port are the port's name; the settings calls (baud rate, data
// characteristics, bit mode, RTS) need an open bridge and change nothing else; the EEPROM words are
// kept in this object.
using System.IO.Ports;

namespace FTD2XX_NET
{
    /// <summary>
    /// Answers with FT_STATUS codes in place of driver calls. Opening checks only that the name is
    /// among the port names and stores it; IsOpen and every later call test that stored name.
    /// EEPROM reads and writes accept addresses 0 to 127 of an array that starts zeroed and lasts
    /// only as long as this object.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// These statuses are fewer than the real wrapper's, and their numbers differ from it:
        /// there FT_DEVICE_NOT_FOUND is 2 and FT_DEVICE_NOT_OPENED is 3.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_BAUD_RATE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private string _openPort;
        private readonly ushort[] _eeprom = new ushort[128];

        public bool IsOpen
        {
            get { return _openPort != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)SerialPort.GetPortNames().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] ports = SerialPort.GetPortNames();
            if (devicelist.Length < ports.Length)
                return FT_STATUS.FT_INSUFFICIENT_RESOURCES;
            for (int i = 0; i < ports.Length; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = ports[i] };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (System.Array.IndexOf(SerialPort.GetPortNames(), serialnumber) < 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            _openPort = serialnumber;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = _openPort ?? string.Empty;
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _openPort = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (BaudRate == 0)
                return FT_STATUS.FT_INVALID_BAUD_RATE;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadEEPROMLocation(uint Address, ref ushort EEValue)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (Address >= _eeprom.Length)
                return FT_STATUS.FT_EEPROM_READ_FAILED;
            EEValue = _eeprom[Address];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteEEPROMLocation(uint Address, ushort EEValue)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (Address >= _eeprom.Length)
                return FT_STATUS.FT_EEPROM_WRITE_FAILED;
            _eeprom[Address] = EEValue;
            return FT_STATUS.FT_OK;
        }
    }
}
