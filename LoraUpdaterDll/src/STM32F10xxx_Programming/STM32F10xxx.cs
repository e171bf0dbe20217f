/*
 * Drives a microcontroller's serial bootloader over a port that is opened when an STM32F10xxx
 * object is built, and uses it to load an Intel HEX image, write that image to flash in chunks,
 * and read it back for verification. Every exchange follows the same steps: build the bytes,
 * append a check byte with CheckSum, send them with SendSerial, poll Ready, check
 * ComunicationTimeout, then pass ReceivedFrame to SendCommand_Outcome. SendCommand_Outcome records
 * the last reply in the shared _esitoMicro field, which callers read through Outcome. A typical
 * order is Boot, the erase or unprotect commands, ConvertFromINTEL_hex, WriteMemory_Procedure with
 * ByteMap and StartAddress, ReadEntireMemory_Procedure, and finally CloseConnection. Every call
 * blocks the calling thread, and there is no locking, so calls made from several threads would
 * interleave on the same port and overwrite the same outcome field.
 */
using FTD2XX_NET;
using SerialCommunication;
using System;
using System.Linq;
using System.IO;

namespace STM32F10xxx_Programming
{
    public class STM32F10xxx
    {
        #region costanti    
        /// <summary>
        /// Scelta del massimo di bytes per ciascuna sessione di write
        /// </summary>
        private const int MAX_BYTES_TO_WRITE = 128;

        /// <summary>
        /// This is also the largest count that ReadMemory_Command accepts. A read of more than 128
        /// bytes is refused before anything is sent.
        /// </summary>
        private const int MAX_BYTES_TO_READ = 128;
        #endregion
        #region proprietà
        /// <summary>
        /// Serial Connection Port.
        /// </summary>
        SerialCommunication.SerialConnection _Myconnection = null;
        /// <summary>
        /// Numero massimo di bytes da leggere.
        /// </summary>
        private int _max_bytes_to_read = MAX_BYTES_TO_READ;
        /// <summary>
        /// Numero massimo di bytes da scrivere.
        /// </summary>
        private int _max_bytes_to_write = MAX_BYTES_TO_WRITE;
        /// <summary>
        /// Array di bytes da mandare ad un uC.
        /// </summary>
        private byte[] _firmwareToMicro = null;
        /// <summary>
        /// Esito della trasmissione tra UART <-> uC
        /// </summary>
        private CommunicationOutcome _esitoMicro = CommunicationOutcome.NOTVALID;
        /// <summary>
        /// Indirizzo iniziale del pacchetto firmware
        /// </summary>
        private int _startAddress = -1;
        /// <summary>
        /// Indirizzo iniziale del pacchetto firmware
        /// Se legge un valore non valido lo ignora.
        /// </summary>
        public int StartAddress
        {
            get
            {
                // This is -1 until ConvertFromINTEL_hex succeeds. After that it holds the address
                // offset of the loaded hex file.
                return _startAddress;
            }

            set
            {
                // The setter stores any value as given, including negative ones. ToByteArray later
                // turns the value into the four address bytes that are sent.
                _startAddress = value;
            }
        }
        /// <summary>
        /// Array di bytes mandato da/a un uC
        /// </summary>
        public byte[] ByteMap
        {
            get
            {
                // Returns the field itself rather than a copy, so changes a caller makes to the
                // array show up in later writes. It is null until a hex file has loaded.
                return _firmwareToMicro;
            }
        }
        /// <summary>
        /// Gettare e Settare il numero massimo di bytes
        /// che vengono inviati per ciascuna sessione di comando Write.
        /// </summary>
        public int WriteSegment
        {
            get
            {
                return _max_bytes_to_write;
            }

            set
            {
                // No range check is made here. WriteMemory_Procedure sends each chunk's length
                // minus one as a single count byte, so the default of 128 sends a count byte of
                // 127.
                _max_bytes_to_write = value;
            }
        }
        /// <summary>
        /// Gettare e Settare il numero massimo di bytes
        /// che vengono ricevuti per ciascuna sessione di comando Read.
        /// </summary>
        public int ReadSegment
        {
            get
            {
                return _max_bytes_to_read;
            }

            set
            {
                // No range check is made here either. ReadMemory_Command rejects counts above 128,
                // so a larger value makes every read in ReadEntireMemory_Procedure fail until its
                // retries run out.
                _max_bytes_to_read = value;
            }
        }
        /// <summary>
        /// Gettare l'ultima risposta ottenuta dal microcontrollore
        /// </summary>
        public CommunicationOutcome Outcome
        {
            get
            {
                // Each command method first resets this to NOTVALID, then sets it to TIMEOUT, ACK
                // or NACK from the reply. It therefore describes only the most recent exchange.
                return _esitoMicro;
            }
        }
        #endregion
        #region enum
        /// <summary>
        /// Risultato della trasmissione tra UART e uC.
        /// </summary>
        public enum CommunicationOutcome
        {
            /// <summary>
            /// Operazione completata correttamente.
            /// </summary>
            ACK = 0x79,
            /// <summary>
            /// Errore sulla trasmissione.
            /// </summary>
            NACK = 0x1F,
            /// <summary>
            /// Trascorsi i tempi di attesa massimo sulla seriale.
            /// </summary>
            TIMEOUT = 0,
            /// <summary>
            /// TIMEOUT and NOTVALID are local states, not bytes on the wire. SendCommand_Outcome
            /// compares received bytes only with ACK and NACK.
            /// </summary>
            NOTVALID = -1
        }
        #endregion
        #region metodi

        #region comandi 

       /// <summary>
       /// Costruttore classe STM32F10xxx
       /// </summary>
        public STM32F10xxx(string port, Int32 baud, System.IO.Ports.Parity parity,
            System.IO.Ports.StopBits bits, int delay = 5)
        {
            // The port is opened here with 8 data bits, so a new instance holds the port until
            // CloseConnection is called. The delay parameter, 5 by default, goes to
            // TimeoutBeforeSendingMessage, while the 5000 time limit and the counter limit of 3
            // are the same for every instance.
            _Myconnection = new SerialCommunication.SerialConnection(port, baud, parity,
                8, bits);
            _Myconnection.TimeoutBeforeSendingMessage = delay;
            _Myconnection.TimeoutTimeLimit = 5000;
            _Myconnection.TimeoutCounterLimit = 3;
            _Myconnection.OpenConnection();
            // These lines repeat the field initialisers, so a new object always starts with
            // 128-byte read and write segments.
            _max_bytes_to_read = MAX_BYTES_TO_READ;
            _max_bytes_to_write = MAX_BYTES_TO_WRITE;
        }

        /// <summary>
        /// boot: comando lanciato dopo un accensione di un uC.
        /// </summary>
        /// <returns>
        /// true, se comunicazione valida.
        /// false, se comunicazione non valida.
        /// </returns>
        public bool Boot()
        {
            bool ritorno = false;
            // 0x7F is sent alone. When microCommand is true and the buffer starts with 0x7F,
            // CheckSum returns the buffer unchanged, so no check byte follows it.
            Byte[] to_send = new Byte[1] { 0x7F };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            // The second SendSerial argument is 1 here, as for most commands. The protect and
            // unprotect commands pass 2 and check both ends of their reply.
            _Myconnection.SendSerial(to_send, 1);
            // Sleeps in 1 ms steps until the connection reports Ready. ComunicationTimeout then
            // tells a timeout apart from a reply, and a timeout sets Outcome to TIMEOUT and
            // returns false.
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                // Only the first byte of the frame is checked, so a single 79 counts as success
                // and a single 1F records NACK.
                if (SendCommand_Outcome(receivedMessage) == true)
                    ritorno = true;
                else
                    ritorno = false;
            }
            return ritorno;
        }

        public bool WriteUnprotect_Command()
        {
            bool ritorno = false;
            // The command goes out as 73 8C, meaning the command byte followed by its complement
            // from CheckSum.
            Byte[] to_send = new Byte[1] { 0x73 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 2);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                // With checkNumber 2, both the first and the last received bytes must be ACK. A
                // frame of 79 79 passes, while 79 1F records NACK.
                if (SendCommand_Outcome(receivedMessage, checkNumber: 2) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }
            return ritorno;
        }

        public bool ReadoutUnprotect_Command()
        {
            bool ritorno = false;
            // Uses the same two-reply pattern as WriteUnprotect_Command, sent as 92 6D.
            Byte[] to_send = new Byte[1] { 0x92 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 2);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage, checkNumber: 2) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }

            return ritorno;
        }

        public bool ReadoutProtect_Command()
        {
            bool ritorno = false;
            // Uses the same pattern again, sent as 82 7D. It returns true only if the first and
            // last bytes of the reply are both ACK.
            Byte[] to_send = new Byte[1] { 0x82 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 2);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage, checkNumber: 2) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }
            return ritorno;
        }

        public bool EraseMemory_Command(byte pageToErase)
        {
            bool ritorno = false;
            // This has two phases. The command 43 BC must be acknowledged before the page byte is
            // sent, and a failure in the first phase returns false without sending the second.
            Byte[] to_send = new Byte[1] { 0x43};
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                {
                    ritorno = false;
                }
                else
                {
                    if (pageToErase > 255)
                        pageToErase = 255;
                    Byte[] to_send2 = new Byte[1] { pageToErase };
                    // A one-byte buffer gets its complement as the check byte, so page 5 goes out
                    // as 05 FA.
                    to_send2 = CheckSum(to_send2);
                    _Myconnection.SendSerial(to_send2, 1);
                    while (!_Myconnection.Ready)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    if (_Myconnection.ComunicationTimeout == true)
                    {
                        _esitoMicro = CommunicationOutcome.TIMEOUT;
                        ritorno = false;
                    }
                    else
                    {
                        receivedMessage = _Myconnection.ReceivedFrame;
                        if (SendCommand_Outcome(receivedMessage) == false)
                            ritorno = false;
                        else
                            ritorno = true;
                    }
                }
            }
                return ritorno;
        }

        /// <summary>
        /// Metodo che effettua il comando di erase della memoria del target.
        /// Comando LoRA_Update.
        /// </summary>
        public bool EraseSectorMemory_Command(Int16 pageToErase)
        {
            bool ritorno = false;
            // This also has two phases. The command 44 BB must be acknowledged before the large
            // payload below is built and sent.
            Byte[] to_send = new Byte[1] { 0x44 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                {
                    ritorno = false;
                }
                else
                {
                    // Builds 3074 bytes: two header bytes at indices 0 and 1, then 0x600
                    // big-endian pairs holding the values 0 to 0x5FF from index 2 onward.
                    Byte[] to_send2 = new byte[(0x600 * 2) + 2];
                    for (int i = 0; i < 0x600; i++)
                    {
                        // For i = 300, the high byte is 1 and the low byte is 44, stored at
                        // indices 602 and 603.
                        Byte altoValore = Convert.ToByte(i / 256);
                        Byte bassoValore = Convert.ToByte(i - (altoValore * 256));
                        to_send2[(i + 1) * 2] = altoValore;
                        to_send2[(i + 1) * 2 + 1] = bassoValore;
                    }
                    to_send2[0] = 0x5;
                    to_send2[1] = 0xFF;
                    // Because the payload is longer than one byte, its check byte is the XOR of
                    // all its bytes starting from 0, which makes 3075 bytes in all.
                    to_send2 = CheckSum(to_send2);
                    _Myconnection.SendSerial(to_send2, 1);
                    while (!_Myconnection.Ready)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    if (_Myconnection.ComunicationTimeout == true)
                    {
                        _esitoMicro = CommunicationOutcome.TIMEOUT;
                        ritorno = false;
                    }
                    else
                    {
                        receivedMessage = _Myconnection.ReceivedFrame;
                        if (SendCommand_Outcome(receivedMessage) == false)
                            ritorno = false;
                        else
                            ritorno = true;
                    }
                }
            }
            return ritorno;
        }

        public bool GetCommand()
        {
            bool ritorno = false;
            // Sends 00 FF and passes 15 as the SendSerial argument. SendCommand_Outcome then
            // checks only the first byte of what comes back.
            Byte[] to_send = new Byte[1] { 0x0 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 15);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                {
                    ritorno = false;
                }
                else
                {
                    // After an ACK, this method sends the same 3075-byte payload as
                    // EraseSectorMemory_Command and returns the outcome of that reply.
                    Byte[] to_send2 = new byte[(0x600 * 2) + 2];
                    for (int i = 0; i < 0x600; i++)
                    {
                        Byte altoValore = Convert.ToByte(i / 256);
                        Byte bassoValore = Convert.ToByte(i - (altoValore * 256));
                        to_send2[(i + 1) * 2] = altoValore;
                        to_send2[(i + 1) * 2 + 1] = bassoValore;
                    }
                    to_send2[0] = 0x5;
                    to_send2[1] = 0xFF;
                    to_send2 = CheckSum(to_send2);
                    _Myconnection.SendSerial(to_send2, 1);
                    while (!_Myconnection.Ready)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    if (_Myconnection.ComunicationTimeout == true)
                    {
                        _esitoMicro = CommunicationOutcome.TIMEOUT;
                        ritorno = false;
                    }
                    else
                    {
                        receivedMessage = _Myconnection.ReceivedFrame;
                        if (SendCommand_Outcome(receivedMessage) == false)
                            ritorno = false;
                        else
                            ritorno = true;
                    }
                }
            }
            return ritorno;
        }

        public bool ReadMemory_Command(Int32 startAddress, ref byte[] readLine, Int32 bytes)
        {
            bool ritorno = false;
            // There are three acknowledged steps: the command 11 EE, the four address bytes with
            // their XOR, and then the count byte with its complement. Each step must succeed
            // before the next one is sent.
            Byte[] to_send = new Byte[1] { 0x11 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;

            // bytes must be between 1 and 128. A value above 128 returns false before anything is
            // sent, leaving Outcome as NOTVALID, and 0 makes Convert.ToByte(-1) throw
            // OverflowException further down.
            if( bytes > 128)
            {
                return false;
            }
               
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                {
                    ritorno = false;
                }
                else
                {
                    Byte[] addressArray = ToByteArray(startAddress);
                    // Address 0x08001000 becomes 08 00 10 00, followed by the check byte 18.
                    addressArray = CheckSum(addressArray);
                    _Myconnection.SendSerial(addressArray, 1);
                    while (!_Myconnection.Ready)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    if (_Myconnection.ComunicationTimeout == true)
                    {
                        _esitoMicro = CommunicationOutcome.TIMEOUT;
                        ritorno = false;
                    }
                    else
                    {
                        receivedMessage = _Myconnection.ReceivedFrame;
                        if (SendCommand_Outcome(receivedMessage) == false)
                        {
                            ritorno = false;
                        }
                        else
                        {
                            Byte[] to_send2 = new byte[1];
                            to_send2[0] = Convert.ToByte(bytes-1);
                            to_send2 = CheckSum(to_send2);
                            // The SendSerial argument 1 + bytes covers the ACK plus the data. A
                            // 128-byte read sends the count as 7F 80.
                            _Myconnection.SendSerial(to_send2, 1 + bytes);
                            while (!_Myconnection.Ready)
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                            if (_Myconnection.ComunicationTimeout == true)
                            {
                                _esitoMicro = CommunicationOutcome.TIMEOUT;
                                ritorno = false;
                            }
                            else
                            {
                                receivedMessage = _Myconnection.ReceivedFrame;
                                if (SendCommand_Outcome(receivedMessage) == false)
                                {
                                    ritorno = false;
                                }
                                else
                                {
                                    // Drops the first byte, which is the ACK checked just above,
                                    // so readLine holds Length - 1 bytes. readLine is replaced
                                    // only here, so it keeps its old value on any failure.
                                    Byte[] arrayTemp = new byte[receivedMessage.Length - 1];
                                    Array.Copy(receivedMessage, 1, arrayTemp, 0, receivedMessage.Length - 1);
                                    readLine = arrayTemp;
                                    ritorno = true;
                                }
                            }                                
                        }
                    }
                }
            }
            return ritorno;
        }

        public bool WriteMemory_Procedure(byte[] bufferToSend, Int32 startAddress, LoraUpdaterDll.IStatusNotifier _notifier)
        {
            // Writes bufferToSend in WriteSegment-sized chunks, starting at startAddress. Each
            // chunk gets its own write command, address and data exchange, and the first failure
            // returns false at once, with Outcome telling why.
            LoraUpdaterDll.LoraUpdaterEventArgs eventNotice;
            bool ritorno = false;
            Byte[] startAddressBuffer = null;
            Byte[] to_send = null;
            int count = 0;
            int cycleExecuted = 0;
            int bufferLength = 0;
            // This is a rounded-up chunk count. 300 bytes in 128-byte chunks gives 2 with a
            // remainder of 44, so 3 cycles.
            int totCycles = CyclesNumberToDo(bufferToSend.Length, _max_bytes_to_write);
            if (_notifier != null)
            {
                eventNotice = new LoraUpdaterDll.LoraUpdaterEventArgs();
                eventNotice.Info = "Firmware downloading... " + 0.ToString() + " / " + bufferToSend.Length.ToString() + " Bytes";
                eventNotice.IsUpdating = true;
                // ReplaceLastRow lets a listener overwrite one progress line instead of adding a
                // row per chunk. A null notifier simply skips every report.
                eventNotice.ReplaceLastRow = true; //not fill rows
                _notifier.NotifyEventStatus(eventNotice);
            }
            do
            {
                if (StartMemoryWriting_SubCommand() == false)
                {
                    ritorno = false;
                    // Returning here skips the final "Firmware Downloaded" notice, so the
                    // listener's last line is the latest progress count.
                    return false;
                }
                else
                {
                    startAddressBuffer = ToByteArray(startAddress);
                    if (SendStartAddress_SubCommand(startAddressBuffer) == false)
                    {
                        ritorno = false;
                        return false;
                    }
                    else
                    {
                        // The last chunk may be short. For 300 bytes the chunks are 128, 128 and
                        // 44, written at startAddress, startAddress + 128 and startAddress + 256.
                        bufferLength = Math.Min(bufferToSend.Length - count, _max_bytes_to_write);
                        to_send = new Byte[bufferLength + 1];
                        // The count byte is the chunk length minus one: 127 for a full chunk and
                        // 43 for a 44-byte tail. SendByteToWrite_SubCommand then appends the XOR
                        // of the count and the data.
                        to_send[0] = (Byte)(bufferLength - 1);
                        for (int i = 0; i < bufferLength; i++)
                        {
                            to_send[i + 1] = bufferToSend[count + i];
                        }
                        if (SendByteToWrite_SubCommand(to_send) == false)
                        {
                            ritorno = false;
                            return false;
                        }

                        count = count + bufferLength;
                        // The offset and the address advance by the same amount, so each chunk
                        // lands directly after the previous one in target memory.
                        startAddress = startAddress + bufferLength;
                        cycleExecuted++;
                        bufferLength = 0;
                        startAddressBuffer = null;
                        to_send = null;
                        if (_notifier != null)
                        {
                            eventNotice = new LoraUpdaterDll.LoraUpdaterEventArgs();
                            eventNotice.Info = "Firmware downloading... " + count.ToString() + " / " + bufferToSend.Length.ToString() + " Bytes";
                            eventNotice.IsUpdating = true;
                            eventNotice.ReplaceLastRow = true;
                            _notifier.NotifyEventStatus(eventNotice);
                        }
                        ritorno = true;
                    }
                }                
            } while (ritorno && cycleExecuted < totCycles);
            if (_notifier != null)
                _notifier.NotifyEventStatus(new LoraUpdaterDll.LoraUpdaterEventArgs { Info = "Firmware Downloaded", IsUpdating = true, ReplaceLastRow = false });
            return ritorno;
        }

        /// <summary>
        /// Confronta la memoria della board Post Update.
        /// </summary>
        /// <param name="dataBuffer"> Byte array da caricare in memoria.</param>
        public bool ReadEntireMemory_Procedure(Byte[] dataBuffer, Int32 startAddress, LoraUpdaterDll.IStatusNotifier _notifier)
        {
            LoraUpdaterDll.LoraUpdaterEventArgs eventNotice;
            bool ritorno = false;
            // Checks the image by reading back the same span chunk by chunk and comparing each
            // chunk with dataBuffer. A mismatch ends the check at once, while a failed read is
            // retried.
            int cycleExecuted = 0;
            int count = 0;
            int bufferLength = 0;
            byte[] bufferRead = null;
            byte[] bufferToVerify = null;
            int retryCount = 0;
            // A failing read is retried up to three times, so each chunk gets at most four
            // attempts. The counter resets after every matching chunk.
            int retryLimit = 3;
            int totCycles = CyclesNumberToDo(dataBuffer.Length, _max_bytes_to_read);
            if (_notifier != null)
            {                
                eventNotice = new LoraUpdaterDll.LoraUpdaterEventArgs();
                eventNotice.Info = "Firmware Check... " + 0.ToString() + " / " + dataBuffer.Length.ToString() + " Bytes";
                eventNotice.IsUpdating = true;
                eventNotice.ReplaceLastRow = false; //print next row
                _notifier.NotifyEventStatus(eventNotice);
            }
            do
            {
                _esitoMicro = CommunicationOutcome.NOTVALID;
                // Chunks use ReadSegment, so with the default of 128 they line up with the writes.
                // The address and count move only after a match, so a retry reads the same chunk
                // again.
                bufferLength = Math.Min(dataBuffer.Length - count, _max_bytes_to_read);
                bufferToVerify = new byte[bufferLength];
                Array.Copy(dataBuffer, count, bufferToVerify, 0, bufferLength);
                if (ReadMemory_Command(startAddress, ref bufferRead, bufferLength))
                {
                    // A mismatch sets Outcome to NOTVALID and stops without retrying, even though
                    // the read itself succeeded.
                    if (BufferEquals(bufferRead, bufferToVerify) == false)
                    {
                        _esitoMicro = CommunicationOutcome.NOTVALID;
                        ritorno = false;
                    }
                    else
                    {
                        count = count + bufferLength;
                        startAddress = startAddress + bufferLength;
                        Array.Clear(bufferToVerify, 0, bufferToVerify.Length);
                        retryCount = 0;
                        cycleExecuted++;
                        if (_notifier != null)
                        {
                            eventNotice = new LoraUpdaterDll.LoraUpdaterEventArgs();
                            eventNotice.Info = "Firmware Check... " + count.ToString() + " / " + dataBuffer.Length.ToString() + " Bytes";
                            eventNotice.IsUpdating = true;
                            eventNotice.ReplaceLastRow = true;
                            _notifier.NotifyEventStatus(eventNotice);
                        }
                        ritorno = true;
                    }
                }
                else
                {
                    // After three retries, the fourth failure ends the loop with false. Outcome
                    // then holds whatever the last ReadMemory_Command call left in it.
                    if (retryCount >= retryLimit)
                        ritorno = false;
                    else
                    {
                        retryCount++;
                        bufferToVerify = null;
                        ritorno = true;
                    }
                }
            } while (ritorno && cycleExecuted < totCycles);
            // This final notice is sent whether the check passed or failed. The return value is
            // true only if every chunk matched.
            if (_notifier != null)
                _notifier.NotifyEventStatus(new LoraUpdaterDll.LoraUpdaterEventArgs { Info = "End firmware Check... ", IsUpdating = true, ReplaceLastRow = false });
            return ritorno;
        }

        #endregion

        #region sottocomandi write F1

        /// <summary>
        /// Comando iniziale "Write Memory" (0x31)
        /// </summary>
        private bool StartMemoryWriting_SubCommand()
        {
            bool ritorno = false;
            // Sends 31 CE and needs a single ACK. WriteMemory_Procedure repeats this before every
            // chunk, followed by the address and the data.
            Byte[] to_send = new Byte[1] { 0x31 };
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            to_send = CheckSum(to_send, true);
            _Myconnection.SendSerial(to_send, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }
            return ritorno;
        }

        /// <summary>
        /// Sottocomando in cui si invia l'indirizzo di partenza per salvare il pacchetto firmware
        /// </summary>
        private bool SendStartAddress_SubCommand(Byte[] startAddress)
        {
            bool ritorno = false;
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            // The caller builds the four address bytes with ToByteArray. Their XOR is appended
            // here, giving five bytes in all.
            startAddress = CheckSum(startAddress);
            _Myconnection.SendSerial(startAddress, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }
            return ritorno;
        }

        /// <summary>
        /// Sottocomando in cui si effettuano N scritture al costante indirizzo di partenza
        /// </summary>
        private bool SendByteToWrite_SubCommand(Byte[] dataBuffer)
        {
            bool ritorno = false;
            Byte[] receivedMessage = null;
            _esitoMicro = CommunicationOutcome.NOTVALID;
            // dataBuffer already starts with the count byte, so the XOR covers both the count and
            // the data. A 128-byte chunk goes out as 130 bytes.
            dataBuffer = CheckSum(dataBuffer);
            _Myconnection.SendSerial(dataBuffer, 1);
            while (!_Myconnection.Ready)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (_Myconnection.ComunicationTimeout == true)
            {
                _esitoMicro = CommunicationOutcome.TIMEOUT;
                ritorno = false;
            }
            else
            {
                receivedMessage = _Myconnection.ReceivedFrame;
                if (SendCommand_Outcome(receivedMessage) == false)
                    ritorno = false;
                else
                    ritorno = true;
            }
            return ritorno;
        }
        #endregion

        #region Intel Hex
        public bool ConvertFromINTEL_hex(string pathToFile)
        {
            bool ritorno = false;

            // A null or empty path, or a path to no existing file, returns false without touching
            // ByteMap or StartAddress. Surrounding whitespace is trimmed before the existence
            // check.
            if(String.IsNullOrEmpty(pathToFile))
            {
                return false;
            }
            pathToFile = pathToFile.Trim();

            if(!File.Exists(pathToFile))
            {
                return false;
            }
            else
            {
                IntelHexFile hexFile = new IntelHexFile(null);
                // ByteMap and StartAddress are replaced only on a successful load, and both come
                // from the same loaded file. A failed load leaves any earlier image in place.
                if (hexFile.LoadHexFile(pathToFile))
                {
                    _firmwareToMicro = hexFile.TargetMemory;
                    StartAddress = hexFile.AddressOffset;
                    ritorno = true;
                }
                else
                {
                    ritorno = false;
                }
                return ritorno;
            }
        }
        #endregion

        #region funzioni interne
        /// <summary>
        /// Creazione Array di Bytes con in testa il Checksum se necessario.
        /// </summary>
        /// <returns>byte[] </returns>
        private Byte[] CheckSum(byte[] buffer, bool microCommand = false)
        {
            // Returns a new buffer one byte longer than the input. The exception is 0x7F with
            // microCommand set, where the input comes back unchanged.
            Byte[] checkedBuffer = new Byte[buffer.Length + 1];
            Byte result = 0;
            if (microCommand == false)
            {
                // A single byte starts from 0xFF, so its check byte is its complement: 05 becomes
                // 05 FA. Longer buffers start from 0, so the check byte is a plain XOR: 08 00 10
                // 00 gets 18.
                if (buffer.Length == 1)
                    result = 0xFF;
                else
                    result = 0x0;
                for (int i = 0; i <= buffer.Length - 1; i++)
                {
                    result = (byte)(result ^ buffer[i]);
                    checkedBuffer[i] = buffer[i];
                }
                checkedBuffer[checkedBuffer.Length - 1] = result;
                buffer = checkedBuffer;
            }
            else
            {
                // For commands only buffer[0] is used, so 31 becomes 31 CE. Boot's 0x7F skips this
                // branch and gets no check byte.
                if (buffer[0] != 0x7F)
                {
                    result = (byte)buffer[0];
                    result = (byte)(0xFF ^ result);
                    checkedBuffer[0] = buffer[0];
                    checkedBuffer[1] = result;
                    buffer = checkedBuffer;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Controlla il messaggio ricevuto dal uC.
        /// </summary>
        private bool SendCommand_Outcome(byte[] buffer, int checkNumber = 1)
        {
            bool esito = false;
            // Length is read before any other check, so a null frame throws NullReferenceException
            // here. An empty frame records NOTVALID and returns false.
            int length = buffer.Length;
            if (length > 0)
            {
                switch (checkNumber)
                {
                    case 1:
                        {
                            if (buffer[0] == (int)CommunicationOutcome.ACK)
                            {                                
                                _esitoMicro = CommunicationOutcome.ACK;
                                esito = true;
                            }

                            else if (buffer[0] == (int)CommunicationOutcome.NACK)
                            {
                                _esitoMicro = CommunicationOutcome.NACK;
                                esito = false;
                            }

                            else
                            {
                                _esitoMicro = CommunicationOutcome.NOTVALID;
                                esito = false;
                            }
                        }
                        break;
                    case 2:
                        {
                            // Mode 2 needs ACK at both ends, and a NACK at either end records
                            // NACK. For a one-byte frame, both tests look at the same byte.
                            if (buffer[0] == (int)CommunicationOutcome.ACK && buffer[buffer.Length - 1] == (int)CommunicationOutcome.ACK)
                            {
                                _esitoMicro = CommunicationOutcome.ACK;
                                esito = true;
                            }

                            else if (buffer[0] == (int)CommunicationOutcome.NACK || buffer[buffer.Length - 1] == (int)CommunicationOutcome.NACK)
                            {
                                _esitoMicro = CommunicationOutcome.NACK;
                                esito = false;
                            }

                            else
                            {
                                _esitoMicro = CommunicationOutcome.NOTVALID;
                                esito = false;
                            }
                        }
                        break;
                    // Any other checkNumber returns false and leaves Outcome as it was.
                    default:
                        break;
                }
            }
            else
            {
                _esitoMicro = CommunicationOutcome.NOTVALID;
                esito = false;
            }
            return esito;
        }

        private int CyclesNumberToDo(int bytesToWrite, int bytes)
        {
            int ritorno = 0;
            // A chunk size above 256 returns 256 cycles whatever the byte count. Otherwise this is
            // a ceiling division: 1000 bytes in 128-byte chunks gives 7 with a remainder of 104,
            // so 8. A chunk size of 0 throws DivideByZeroException.
            if (bytes > 256) ritorno = 256;
            else
            {
                ritorno = bytesToWrite / bytes;
                if (bytesToWrite % bytes != 0)
                {
                    ritorno++;
                }
            }
            return ritorno;
        }

        private Byte[] ToByteArray(int address)
        {
            Byte[] ritorno = new Byte[4];
            // Builds four big-endian address bytes from the hex text, taking two-digit pairs from
            // the right into the last bytes. 0x1234 becomes 00 00 12 34.
            string current = Convert.ToString(address, 16).ToUpper();
            int startingPoint = current.Length - 1;
            int counter = current.Length / 2;
            // With an odd digit count, the lone leading digit goes into the first byte. 0x08001000
            // is written as 8001000, so byte 0 becomes 08 and the pairs 00, 10 and 00 fill bytes
            // 3, 2 and 1, giving 08 00 10 00.
            if (current.Length % 2 != 0)
            {
                ritorno[0] = Convert.ToByte(current.Substring(0, 1), 16);
                for (int i = 1; i <= ritorno.Length - 1; i++)
                {
                    ritorno[i] = 0;
                }
            }
            int j = 1;
            for (int i = 1; i <= counter * 2; i = i + 2)
            {
                ritorno[ritorno.Length - j] = Convert.ToByte(current.Substring(startingPoint - i, 2), 16);
                j = j + 1;
            }
            return ritorno;
        }

        /// <summary>
        /// Confronta due Array di Bytes.
        /// </summary>
        /// <param name="arrayA">Memoria board</param>
        /// <param name="arrayB">Memoria dei bytes da caricare</param>
        /// <returns> true => se sono uguale
        ///           false => se sono diversi </returns>
        private bool BufferEquals(byte[] arrayA, byte[] arrayB)
        {
            bool result = false;
            // Arrays of different lengths return false at once. Two empty arrays also return
            // false, because result is only set inside the loop.
            if (arrayA.Length != arrayB.Length) return false;

            for (int i = 0; i < arrayA.Length; i++)
            {
                if (arrayA[i] != arrayB[i]) return false;
                result = true;
            }
            return result;
        }
        #endregion

        public void CloseConnection()
        {
            // Releases the port opened by the constructor. Call it once the session ends, since no
            // other method in this class closes the connection.
            _Myconnection.CloseConnection();
        }

        #endregion
    }
}
