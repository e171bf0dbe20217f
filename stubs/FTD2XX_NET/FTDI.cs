// Stand-in for the FTDI D2XX driver's .NET wrapper (FTD2XX_NET.FTDI), which needs the Windows
// driver and a USB bridge. Only the members that LoraUpdaterDll's RequestManager calls are here.
// Every serial port of this machine (SerialPort.GetPortNames) is reported as one FTDI bridge whose
// serial number and COM port are the port's name; open/close, baud rate, data characteristics,
// bit mode, RTS and the EEPROM words only change the state that this object keeps.
using System.IO.Ports;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_7 = 7;
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
            public const byte FT_PARITY_ODD = 1;
            public const byte FT_PARITY_EVEN = 2;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
        }

        private string _openPort;
        private uint _baudRate;
        private byte _dataBits, _stopBits, _parity, _bitMask, _bitMode;
        private bool _rts;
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
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = ports[i], Description = "USB serial bridge " + ports[i] };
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
            _baudRate = BaudRate;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _dataBits = DataBits;
            _stopBits = StopBits;
            _parity = Parity;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _bitMask = Mask;
            _bitMode = BitMode;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _rts = Enable;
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
