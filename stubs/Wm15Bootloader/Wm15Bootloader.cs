// Stand-in for a WM15 module in its SBL1 bootloader (a device), on the device side of the serial
// test bench. It answers the frames that Wm15FwUpdateDll's RequestManager sends ("SBL0" header,
// command, packet counter, data length, data; the reply echoes command and counter, and its data
// begins with a status byte, 0 for ok): erase (busy for a few state polls), get state, firmware
// reset, numbered packets, end with the total length and boot. It keeps the firmware it received,
// so it can be compared with the file that was sent.
using System;
using System.Collections.Generic;
using System.IO;
using SerialBench;

namespace Wm15Bootloader
{
    public class Wm15Bootloader : DeviceSide
    {
        private const byte OK = 0x00, REFUSED = 0x01;
        private const byte STATE_IDLE = 0x00, STATE_ERASING = 0x01, STATE_ERASED = 0x02,
            STATE_RECEIVING = 0x03, STATE_COMPLETE = 0x04;
        private static readonly byte[] Header = { 0x53, 0x42, 0x4C, 0x30 };

        public byte State = STATE_IDLE;
        /// <summary>The firmware received since the last reset.</summary>
        public List<byte> Firmware = new List<byte>();
        /// <summary>Set when a complete firmware was started by the boot command.</summary>
        public bool Booted;
        private int _erasePolls;
        private int _expectedPacket;

        static void Main(string[] args)
        {
            Run(new Wm15Bootloader(), args);
        }

        protected override void Serve()
        {
            // looks for the header, byte by byte, so that a frame begins after any noise
            for (int i = 0; i < Header.Length; i++)
                if (ReadByte() != Header[i])
                    i = -1;
            byte[] head = ReadBytes(5);
            byte command = head[0];
            int counter = (head[1] << 8) | head[2];
            byte[] data = ReadBytes((head[3] << 8) | head[4]);
            byte status = OK;
            byte[] answer = new byte[0];
            switch (command)
            {
                case 0x00: // boot
                    status = State == STATE_COMPLETE ? OK : REFUSED;
                    Booted = status == OK;
                    break;
                case 0x02: // erase
                    Firmware.Clear();
                    State = STATE_ERASING;
                    _erasePolls = 3;
                    break;
                case 0x03: // firmware reset
                    status = State == STATE_ERASED || State == STATE_RECEIVING ? OK : REFUSED;
                    if (status == OK)
                    {
                        Firmware.Clear();
                        _expectedPacket = 1;
                        State = STATE_RECEIVING;
                    }
                    break;
                case 0x04: // firmware end
                    status = State == STATE_RECEIVING && data.Length == 4 && ToInt(data) == Firmware.Count ? OK : REFUSED;
                    if (status == OK)
                    {
                        State = STATE_COMPLETE;
                        if (DumpFile != null)
                            File.WriteAllBytes(DumpFile, Firmware.ToArray());
                    }
                    break;
                case 0x05: // firmware packet
                    status = State == STATE_RECEIVING && counter == _expectedPacket ? OK : REFUSED;
                    if (status == OK)
                    {
                        Firmware.AddRange(data);
                        _expectedPacket++;
                    }
                    break;
                case 0x0A: // get state
                    if (State == STATE_ERASING && --_erasePolls <= 0)
                        State = STATE_ERASED;
                    answer = new[] { State };
                    break;
                default:
                    status = REFUSED;
                    break;
            }
            byte[] reply = new byte[9 + 1 + answer.Length];
            Array.Copy(Header, reply, 4);
            reply[4] = command;
            reply[5] = head[1];
            reply[6] = head[2];
            reply[7] = (byte)((1 + answer.Length) >> 8);
            reply[8] = (byte)(1 + answer.Length);
            reply[9] = status;
            Array.Copy(answer, 0, reply, 10, answer.Length);
            Write(reply);
        }

        private static int ToInt(byte[] data)
        {
            return (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        }
    }
}
