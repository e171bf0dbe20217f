/*
 * Runs the bootloader side of a firmware update over one serial port, with every step going
 * through SendCommand, which builds a frame in the shared send buffer, writes it and checks the
 * reply read into the shared receive buffer. Step3_LoadFirmware must come first, because it fills
 * the firmware bytes and length that the erase, download and end commands use, and it opens the
 * port. The remaining steps then erase, poll until erased, download in packets and boot. Progress
 * and failures go to the optional notifier as event args.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Wm15FwUpdateDll
{
    /// <summary>
    /// Talks to the WM15 bootloader over SBL1. Every frame, both ways, is the "SBL0" header, the
    /// command, the packet counter (2 bytes) and the data length (2 bytes), big-endian, then the
    /// data; a reply echoes command and counter and its data begins with a status byte, 0 for ok.
    /// </summary>
    public class RequestManager
    {
        /// <summary>Firmware bytes carried by one SBL_PCK_CMD_FW_PCK frame.</summary>
        private const int PCK_DATA_LEN = 512;
        /// <summary>
        /// Four header bytes, plus the command, two counter bytes and two length bytes, make nine.
        /// </summary>
        private const int FRAME_HEADER_LEN = 9;
        /// <summary>
        /// Only timeouts are retried; every other failure returns at once.
        /// </summary>
        private const int RETRIES = 3;

        /// <summary>Bootloader states answered to SBL_PCK_CMD_GET_STATE while it erases.</summary>
        public const byte STATE_ERASING = 0x01;
        /// <summary>
        /// Any state other than these two ends the wait as a failure.
        /// </summary>
        public const byte STATE_ERASED = 0x02;

        /// <summary>
        /// May be null, and then every notification is dropped.
        /// </summary>
        IStatusNotifier _notifier;
        SerialPort _port;
        SBL1_protocol _sbl = new SBL1_protocol();

        public RequestManager(string connectionPort, IStatusNotifier notifier)
        {
            _notifier = notifier;
            // The port is created closed and is opened only by Step3_LoadFirmware.
            _port = new SerialPort(connectionPort, 115200, Parity.None, 8, StopBits.One);
            // A read or write that passes one second throws TimeoutException, which SendCommand
            // counts as a retry.
            _port.ReadTimeout = 1000;
            _port.WriteTimeout = 1000;
        }

        /// <summary>
        /// Reads the firmware file into the protocol buffer and opens the port.
        /// </summary>
        public bool Step3_LoadFirmware(string firmwarePath)
        {
            NotifyEventStatus("Loading firmware " + firmwarePath, true);
            try
            {
                _sbl.fw = File.ReadAllBytes(firmwarePath);
                _sbl.fwLen = _sbl.fw.Length;
                // An empty file is rejected before the port is opened, so later steps never send a
                // zero length.
                if (_sbl.fwLen == 0) { NotifyEventStatus("Empty firmware file", false); return false; }
                NotifyEventStatus("Firmware length: " + _sbl.fwLen.ToString() + " Bytes", true);
                if (!_port.IsOpen) _port.Open();
            }
            catch (Exception e)
            {
                // This covers both a failed file read and a failed port open.
                NotifyEventStatus("Failed to load the firmware on " + _port.PortName + ": " + e.Message, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the bootloader to erase the firmware area for the loaded length.
        /// </summary>
        public bool Step4_EraseEEprom()
        {
            NotifyEventStatus("Erasing firmware memory", true);
            byte[] reply;
            // The length goes as four big-endian bytes: 70000 bytes becomes 00 01 11 70.
            if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_FW_ERASE, 0, ToBytes(_sbl.fwLen), out reply)) { NotifyEventStatus("Erase refused", false); return false; }
            return true;
        }

        /// <summary>
        /// Polls the bootloader state until the erase has ended, at most maxPolls times.
        /// </summary>
        public bool Step5_WaitErase(int maxPolls)
        {
            // The poll count starts at 1 so progress reads "1 / 40". Each poll sleeps 100 ms, so
            // 40 polls wait at least four seconds.
            for (int i = 1; i <= maxPolls; i++)
            {
                byte[] reply;
                // Byte 0 of the reply is the status and byte 1 is the state, so at least two bytes
                // are needed.
                if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_GET_STATE, 0, new byte[0], out reply) || reply.Length < 2) { NotifyEventStatus("Get state failed", false); return false; }
                if (reply[1] == STATE_ERASED) { NotifyEventStatus("Erase done", true, true); return true; }
                if (reply[1] != STATE_ERASING) { NotifyEventStatus("Erase failed (state " + reply[1].ToString() + ")", false); return false; }
                // With i > 1, the first waiting message adds a row and later ones overwrite it.
                NotifyEventStatus("Waiting for the erase... " + i.ToString() + " / " + maxPolls.ToString(), true, i > 1);
                Thread.Sleep(100);
            }
            NotifyEventStatus("Erase timeout", false);
            return false;
        }

        /// <summary>
        /// Sends the loaded firmware in numbered packets, then the end command with its length.
        /// </summary>
        public bool Step6_DownloadFirmware(string connectionPort, string firmwarePath)
        {
            NotifyEventStatus("Downloading FW " + firmwarePath + " on " + connectionPort, true);
            byte[] reply;
            if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_FW_RST, 0, new byte[0], out reply)) { NotifyEventStatus("Firmware reset refused", false); return false; }
            // Data packets are numbered from 1, while every other command uses counter 0.
            _sbl.pckCounter = 1;
            NotifyEventStatus("Firmware downloading... 0 / " + _sbl.fwLen.ToString() + " Bytes", true);
            // For 1300 bytes this sends packets of 512, 512 and 276 bytes with counters 1, 2 and
            // 3.
            for (int count = 0; count < _sbl.fwLen; count += PCK_DATA_LEN)
            {
                byte[] data = new byte[Math.Min(PCK_DATA_LEN, _sbl.fwLen - count)];
                Array.Copy(_sbl.fw, count, data, 0, data.Length);
                if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_FW_PCK, _sbl.pckCounter, data, out reply)) { NotifyEventStatus("Packet " + _sbl.pckCounter.ToString() + " refused", false); return false; }
                _sbl.pckCounter++;
                NotifyEventStatus("Firmware downloading... " + (count + data.Length).ToString() + " / " + _sbl.fwLen.ToString() + " Bytes", true, true);
            }
            if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_FW_END, 0, ToBytes(_sbl.fwLen), out reply)) { NotifyEventStatus("Firmware end refused", false); return false; }
            NotifyEventStatus("Firmware Downloaded", true);
            return true;
        }

        /// <summary>
        /// Starts the new firmware.
        /// </summary>
        public bool Step7_BootCommand()
        {
            NotifyEventStatus("Boot", true);
            byte[] reply;
            if (!SendCommand(SBL1_cmd.SBL_PCK_CMD_BOOT, 0, new byte[0], out reply)) { NotifyEventStatus("Boot refused", false); return false; }
            // IsUpdating false marks the end of the procedure, as it does on every failure
            // message.
            NotifyEventStatus("Firmware update successfully", false);
            return true;
        }

        public void CloseComPort()
        {
            if (_port.IsOpen) _port.Close();
        }

        /// <summary>
        /// Sends one frame and reads the reply, retrying on a timeout; true when the reply echoes
        /// the command and counter with status ok.
        /// </summary>
        private bool SendCommand(byte cmd, int counter, byte[] data, out byte[] reply)
        {
            reply = new byte[0];
            // Each call overwrites the shared send buffer, so calls on one instance must not
            // overlap.
            Array.Copy(_sbl.header, _sbl.sendPck, 4);
            _sbl.sendPck[4] = cmd;
            // The counter is sent big-endian in two bytes, so 258 becomes 01 02, and only its low
            // 16 bits are kept.
            _sbl.sendPck[5] = (byte)(counter >> 8);
            _sbl.sendPck[6] = (byte)counter;
            _sbl.sendPck[7] = (byte)(data.Length >> 8);
            _sbl.sendPck[8] = (byte)data.Length;
            Array.Copy(data, 0, _sbl.sendPck, FRAME_HEADER_LEN, data.Length);
            for (int retry = 0; retry < RETRIES; retry++)
            {
                try
                {
                    // Clears bytes left over from an earlier timed-out attempt so the read starts
                    // at a fresh reply.
                    _port.DiscardInBuffer();
                    _port.Write(_sbl.sendPck, 0, FRAME_HEADER_LEN + data.Length);
                    ReadExactly(_sbl.recvPck, 0, FRAME_HEADER_LEN);
                    int len = (_sbl.recvPck[7] << 8) | _sbl.recvPck[8];
                    // A zero length is rejected because a reply needs its status byte. A larger
                    // length would not fit in the receive buffer.
                    if (len == 0 || len > _sbl.recvPck.Length - FRAME_HEADER_LEN)
                        return false;
                    ReadExactly(_sbl.recvPck, FRAME_HEADER_LEN, len);
                    for (int i = 0; i < 4; i++)
                        if (_sbl.recvPck[i] != _sbl.header[i]) return false;
                    // Checks that the reply echoes the command and the two counter bytes that were
                    // sent.
                    if (_sbl.recvPck[4] != cmd || _sbl.recvPck[5] != _sbl.sendPck[5] || _sbl.recvPck[6] != _sbl.sendPck[6])
                        return false;
                    reply = new byte[len];
                    Array.Copy(_sbl.recvPck, FRAME_HEADER_LEN, reply, 0, len);
                    // A non-zero status returns false without a retry, but reply still holds the
                    // data.
                    return reply[0] == 0;
                }
                catch (TimeoutException)
                {
                    // The whole frame is resent on the next loop pass.
                    NotifyEventStatus("Timeout, retry " + (retry + 1).ToString(), true);
                }
                catch (Exception e)
                {
                    NotifyEventStatus("Communication error: " + e.Message, false);
                    return false;
                }
            }
            // Reached only after three timeouts in a row.
            return false;
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Read can return fewer bytes than asked, so the loop keeps reading until count is
                // filled or a read times out.
                int n = _port.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        private static byte[] ToBytes(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public void NotifyEventStatus(string dataToNotify, bool isUpdating, bool replaceLastRow = false)
        {
            // Builds a new args object for each message.
            if (_notifier != null) _notifier.NotifyEventStatus(new Wm15FwUpdateEventArgs() { Info = dataToNotify, IsUpdating = isUpdating, ReplaceLastRow = replaceLastRow });
        }
    }
}
