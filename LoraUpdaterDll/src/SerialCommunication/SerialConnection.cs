using System;
using System.IO.Ports;
using System.Threading;

namespace SerialCommunication
{
    public class SerialConnection
    {
        //COMMUNICATION PORT
        private SerialPort _SerialPort;

        public bool Ready
        {
            get
            {
                return _ready;
            }
        }
        public bool ComunicationTimeout
        {
            get
            {
                return _comunicationTimeout;
            }
        }
        public int TimeoutTimeLimit
        {
            get
            {
                return _timeoutTimeLimit;
            }
            set
            {
                _timeoutTimeLimit = value;
            }
        }
        public int TimeoutBeforeSendingMessage
        {
            get
            {
                return _timeoutBeforeSendingMessage;
            }
            set
            {
                _timeoutBeforeSendingMessage = value;
            }
        }
        public int TimeoutCounterLimit
        {
            get
            {
                return _timeoutCounterLimit;
            }
            set
            {
                _timeoutCounterLimit = value;
            }
        }
        public byte[] ReceivedFrame
        {
            get
            {
                return _dataReceivedBuffer;
            }
        }
        public bool IsOpen
        {
            get
            {
                return _SerialPort.IsOpen;
            }
        }
        public string ComPort
        {
            get
            {
                return _SerialPort.PortName; ;
            }
        }
        public int BaudRate
        {
            get
            {
                return _SerialPort.BaudRate;
            }
            set
            {
                _SerialPort.BaudRate = value;
            }
        }
        public Parity Parity
        {
            get
            {
                return _SerialPort.Parity;
            }
            set
            {
                _SerialPort.Parity = value;
            }
        }
        public StopBits StopBit
        {
            get
            {
                return _SerialPort.StopBits;
            }
            set
            {
                _SerialPort.StopBits = value;
            }
        }


        private int _rxIndex = 0;
        private int _byteToRead = 0;
        // Expected count of the last two-argument SendSerial, for the one-argument overload.
        private int _lastByteToRead = 0;
        private byte[] _bufferRX = new byte[1024];
        private int _sendCounter = 0;
        private int _timeoutCounterLimit = 0;
        private int _timeoutTimeLimit = 5000;
        private bool _ready = false;
        private bool _comunicationTimeout = false;
        private int _timeoutBeforeSendingMessage = 15;
        byte[] lastMessageSent;
        private System.Threading.Timer TimeOutTimer;

        byte[] _dataReceivedBuffer;

        // Mono's SerialPort neither raises DataReceived nor sets ReceivedBytesThreshold and DiscardNull: there the
        // pending bytes are polled, as Galrelia's Communication does on its RX thread.
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        private System.Threading.Timer PollTimer;

        private void PollReceivedCallBack(object state)
        {
            lock (_bufferRX) Connessione_DataReceived(null, null);
        }

        /// <summary>
        /// Costructor class serial connection with parity
        /// </summary>
        /// <param name="port">Comunication serial port (es. "COM1")</param>
        /// <param name="baud">Comunication rate (es. 9600)</param>
        /// <param name="parity">Parity bit</param>
        /// <param name="dataBits">Number of data bits (es. 8)</param>
        /// <param name="bits">Number of stop bits (es. none)</param>
        public SerialConnection(string port, int baud, Parity parity, int dataBits, StopBits bits)
        {
            //setup serial port
            _SerialPort = new System.IO.Ports.SerialPort(port, baud, parity, dataBits, bits);
            if (!IsMono) _SerialPort.ReceivedBytesThreshold = 1;
            _SerialPort.Handshake = Handshake.None;
            if (!IsMono) _SerialPort.DiscardNull = false;
            _SerialPort.WriteTimeout = 5000; //5seconds


            _SerialPort.DataReceived += new SerialDataReceivedEventHandler(Connessione_DataReceived);
            TimeOutTimer = new System.Threading.Timer(ResponseTimeoutCallBack, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            if (IsMono) PollTimer = new System.Threading.Timer(PollReceivedCallBack, null, 5, 5);
        }

        /// <summary>
        /// Costructor class serial connection without parity
        /// </summary>
        /// <param name="port">Comunication serial port (es. "COM1")</param>
        /// <param name="baud">Comunication rate (es. 9600)</param>
        public SerialConnection(string port, int baud)
        {
            //setup serial port
            _SerialPort = new System.IO.Ports.SerialPort(port, baud);
            if (!IsMono) _SerialPort.ReceivedBytesThreshold = 1;
            _SerialPort.Handshake = Handshake.None;
            if (!IsMono) _SerialPort.DiscardNull = false;
            _SerialPort.WriteTimeout = 5000; //5seconds

            _SerialPort.DataReceived += new SerialDataReceivedEventHandler(Connessione_DataReceived);
            TimeOutTimer = new System.Threading.Timer(ResponseTimeoutCallBack, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            if (IsMono) PollTimer = new System.Threading.Timer(PollReceivedCallBack, null, 5, 5);
        }

        /// <summary>
        /// Open Serial Connection
        /// </summary>
        public void OpenConnection()
        {
            if (_SerialPort.IsOpen == false)
                _SerialPort.Open();
        }

        /// <summary>
        /// Close Serial Connection
        /// </summary>
        public void CloseConnection()
        {
            if (_SerialPort.IsOpen == true)
                _SerialPort.Close();
            if (PollTimer != null) PollTimer.Dispose();
        }

        /// <summary>
        /// Callback chiamato quando il bridge riceve un comando
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Connessione_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
           // Any exception from reading is swallowed; the timeout timer then decides between a
           // retry and a timeout.
           try
            {

                if (_SerialPort.BytesToRead > 0)
                {
                    #region New Callback
                    SaveData(_SerialPort.BytesToRead);
                    #endregion


                }
            }
            catch { };
        }

        /// <summary>
        /// Managment of frame received
        /// </summary>
        /// <param name="dati">Real frame</param>
        private void SaveData(int dati)
        {
            // Reads only while the expected count is not yet reached; a call that arrives after
            // completion reads nothing.
            if (_rxIndex < _byteToRead)
            {
                // Reads everything that is pending, so a reply longer than expected can run past
                // _byteToRead and past the 1024-byte buffer.
                _SerialPort.Read(_bufferRX, _rxIndex, dati);
                _rxIndex += dati;
            }

            // Completion stops the timer before publishing the frame, so a late timeout cannot
            // clear the buffer or resend after success. Bytes that come when no exchange waits
            // (count 0) leave the frame as it is.
            if (_byteToRead > 0 && _rxIndex >= _byteToRead)
            {
                TimeOutTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // The caller gets a fresh copy sized to exactly the expected count, e.g. 6 bytes
                // of a 1024-byte receive buffer.
                _dataReceivedBuffer = new byte[_byteToRead];
                Array.Copy(_bufferRX, 0, _dataReceivedBuffer, 0, _byteToRead);
                _rxIndex = 0;
                _byteToRead = 0;
                _sendCounter = 0;
                _comunicationTimeout = false;
                // _ready goes true last, after the frame and flags are set, because callers poll
                // it.
                _ready = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when no full reply came in time.
        /// </summary>
        private void ResponseTimeoutCallBack(object state)
        {
            TimeOutTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // An empty frame (not null) marks a missed reply until a retry succeeds.
            _dataReceivedBuffer = new byte[0];


            // Resends the last message until _timeoutCounterLimit retries have been used; with the
            // default of 0, the first timeout ends the exchange.
            if (_sendCounter < _timeoutCounterLimit)
            {
                _sendCounter += 1;
                // Resends with the expected byte count, so the retry takes the 20000 ms overload
                // even if the first send used _timeoutTimeLimit.
                SendSerial(lastMessageSent, _byteToRead);
            }
            else
            {
                _rxIndex = 0;
                _byteToRead = 0;
                _sendCounter = 0;
                // Timeout is reported with _ready true, so pollers stop waiting and must check
                // ComunicationTimeout.
                _comunicationTimeout = true;
                _ready = true;
            }

        }

        /// <summary>
        /// Sends a frame and waits for exactly byteToRead reply bytes; this overload always arms
        /// the timer for 20000 ms.
        /// </summary>
        public bool SendSerial(byte[] message, int byteToRead)
        {
            // Fixed pause before every send, default 15 ms, also applied to retries.
            Thread.Sleep(_timeoutBeforeSendingMessage);

            try
            {
                if (_SerialPort.IsOpen == true)
                {
                    _ready = false;
                    _comunicationTimeout = false;

                    _bufferRX.Initialize();
                    _dataReceivedBuffer = null;
                    _rxIndex = 0;
                    lastMessageSent = message;
                    _byteToRead = byteToRead;
                    _lastByteToRead = byteToRead;
                    // Stale input is dropped before writing so that old bytes are not counted
                    // toward the new reply.
                    _SerialPort.DiscardInBuffer();
                    _SerialPort.DiscardOutBuffer();
                    _SerialPort.Write(message, 0, message.Length);

                    // The timer is armed only after the write returns; a write that blocks up to
                    // WriteTimeout is not counted.
                    TimeOutTimer.Change(20000, System.Threading.Timeout.Infinite);
                    return true;
                }
                else
                {
                    // A closed port is reported as a finished exchange that timed out, with no
                    // write attempted.
                    _ready = true;
                    _comunicationTimeout = true;
                    return false;
                }

            }
            catch (Exception e)
            {
                _ready = true;
                _comunicationTimeout = true;
                return false;
            }
        }

        /// <summary>
        /// This overload takes the count of the previous exchange again, so it decides when a reply
        /// is complete.
        /// </summary>
        public bool SendSerial(byte[] message)
        {

            Thread.Sleep(_timeoutBeforeSendingMessage);




            try
            {
                if (_SerialPort.IsOpen == true)
                {
                    _ready = false;
                    _comunicationTimeout = false;
                    _bufferRX.Initialize();
                    _dataReceivedBuffer = null;
                    _rxIndex = 0;
                    lastMessageSent = message;
                    _byteToRead = _lastByteToRead;
                    _SerialPort.DiscardInBuffer();
                    _SerialPort.DiscardOutBuffer();

                    _SerialPort.Write(message, 0, message.Length);

                    // Uses the configurable limit, 5000 ms by default, rather than the fixed 20000
                    // ms.
                    TimeOutTimer.Change(_timeoutTimeLimit, System.Threading.Timeout.Infinite);
                    return true;
                }
                else
                {
                    _ready = true;
                    _comunicationTimeout = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                _ready = true;
                _comunicationTimeout = true;
                return false;
            }
        }
    }
}
