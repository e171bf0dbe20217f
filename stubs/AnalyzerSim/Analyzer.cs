// Stand-in for the flue-gas analyzer (a device), on the device side of the serial test bench. It
// speaks the protocol of Galrelia's Communication: each frame is the payload and its big-endian
// CRC-16 (CRC.CalcCRC with the key CRC_PASSWORD_2); a frame whose CRC is wrong is dropped. It
// answers ping (0x05), read (0x02) and write (0x01) on its memory image, reset to default (0x04:
// the factory image again, then the reset notice 0B 0B 00 00), write and read time (0x06, 0x07),
// its languages (0x08, one frame each), the fuels of a language (0x09, 64-byte pages), a plant
// analysis (0x0B, in the packets that Communication.ReadPlantAnalysis expects) and the four
// sensors (0x10-0x13). The factory image is built by FactoryImage from ChemistStruct's layout.
// It keeps nothing between runs unless an image file is given.
using System;
using System.Collections.Generic;
using System.IO;
using Galrelia;
using SerialBench;

namespace AnalyzerSim
{
    public class Analyzer : DeviceSide
    {
        /// <summary>Packet sizes of a plant analysis, as Communication expects them without Pitot.</summary>
        private static readonly int[] PlantPackets = { 64, 64, 64, 64, 64, 64, 44, 64, 64, 44, 64, 64, 44, 64, 64, 44 };
        /// <summary>The same packets with Pitot, whose offsets the analysis buffer follows.</summary>
        private static readonly int[] PlantPacketsPitot = { 64, 64, 64, 64, 64, 64, 48, 64, 64, 48, 64, 64, 48, 64, 64, 48 };

        public byte[] Memory;
        /// <summary>Per plant slot: the four analyses and calculations that follow the record in a 0x0B reply.</summary>
        public Dictionary<int, byte[]> Calculations;
        public TimeSpan ClockOffset;
        /// <summary>Test knob: the next replies of this count go out with a changed byte and the CRC of the original.</summary>
        public int CorruptReplies;

        public Analyzer()
        {
            Reset();
        }

        static void Main(string[] args)
        {
            Analyzer analyzer = new Analyzer();
            if (args.Length > 1 && File.Exists(args[1]))
                analyzer.Memory = File.ReadAllBytes(args[1]);
            Run(analyzer, args);
        }

        /// <summary>Back to the factory image.</summary>
        public void Reset()
        {
            Memory = FactoryImage.Build(out Calculations);
            ClockOffset = TimeSpan.Zero;
        }

        protected override void Serve()
        {
            byte command = ReadByte();
            int length;
            switch (command)
            {
                case 0x01: length = 6; break;
                case 0x02: length = 6; break;
                case 0x06: length = 11; break;
                case 0x04: case 0x05: case 0x07: case 0x08: case 0x09: case 0x0B:
                case 0x10: case 0x11: case 0x12: case 0x13: length = 4; break;
                default: return;
            }
            byte[] frame = new byte[length + 2];
            frame[0] = command;
            for (int i = 1; i < length; i++)
                frame[i] = ReadByte();
            if (command == 0x01)
            {
                Array.Resize(ref frame, length + frame[5] + 2);
                length += frame[5];
                for (int i = 6; i < length; i++)
                    frame[i] = ReadByte();
            }
            frame[length] = ReadByte();
            frame[length + 1] = ReadByte();
            if (!CRC.CheckCRC(frame))
                return;
            Answer(frame);
        }

        private void Answer(byte[] frame)
        {
            int address = (frame[1] << 24) | (frame[2] << 16) | (frame[3] << 8) | frame[4];
            switch (frame[0])
            {
                case 0x05:
                    Reply(frame[0], frame[1], frame[2], frame[3]);
                    break;
                case 0x06:
                    SetClock(frame);
                    Reply(frame[0], frame[1], frame[2], frame[3]);
                    break;
                case 0x02:
                    byte[] read = new byte[6 + frame[5]];
                    Array.Copy(frame, read, 6);
                    if (address + frame[5] <= Memory.Length)
                        Array.Copy(Memory, address, read, 6, frame[5]);
                    Reply(read);
                    break;
                case 0x01:
                    if (address + frame[5] <= Memory.Length)
                        Array.Copy(frame, 6, Memory, address, frame[5]);
                    Save();
                    Reply(frame[0], frame[1], frame[2], frame[3], frame[4], frame[5]);
                    break;
                case 0x04:
                    Reset();
                    Save();
                    Reply(0x04, 0x04, 0x04, 0x04);
                    Reply(0x0B, 0x0B, 0x00, 0x00);
                    break;
                case 0x07:
                    DateTime now = DateTime.Now + ClockOffset;
                    Reply(0x07, 0x07, 0x07, 0x07, (byte)now.Second, (byte)now.Minute, (byte)now.Hour, (byte)now.DayOfWeek, (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000));
                    break;
                case 0x08:
                    for (int i = 0; i < FactoryImage.Languages.Length; i++)
                    {
                        byte[] name = System.Text.Encoding.ASCII.GetBytes(FactoryImage.Languages[i]);
                        byte[] language = new byte[6 + name.Length];
                        language[0] = 0x08;
                        language[1] = (byte)i;
                        language[2] = (byte)FactoryImage.Languages.Length;
                        language[3] = 0x08;
                        language[4] = (byte)i;
                        Array.Copy(name, 0, language, 5, name.Length);
                        Reply(language);
                    }
                    break;
                case 0x09:
                    byte[] fuels = FactoryImage.Fuels(frame[3]);
                    for (int page = 0; page < fuels.Length / 64; page++)
                    {
                        byte[] reply = new byte[4 + 64];
                        reply[0] = 0x09;
                        reply[1] = frame[3];
                        reply[2] = (byte)page;
                        reply[3] = (byte)(fuels.Length / 64);
                        Array.Copy(fuels, page * 64, reply, 4, 64);
                        Reply(reply);
                    }
                    break;
                case 0x0B:
                    SendPlant((frame[2] << 8) | frame[3]);
                    break;
                default:
                    byte[] sensor = new byte[4 + 32];
                    for (int i = 0; i < 4; i++)
                        sensor[i] = frame[0];
                    Array.Copy(FactoryImage.Sensor(frame[0] - 0x10), 0, sensor, 4, 32);
                    Reply(sensor);
                    break;
            }
        }

        private void SetClock(byte[] frame)
        {
            try
            {
                ClockOffset = new DateTime(2000 + frame[10], frame[9], frame[8], frame[6], frame[5], frame[4]) - DateTime.Now;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// The plant record and its analyses, laid out as with Pitot; without Pitot each shorter
        /// packet carries the start of its part.
        /// </summary>
        private void SendPlant(int id)
        {
            byte[] data = new byte[1024];
            if (id <= 300)
                Array.Copy(Memory, ChemistStruct.ADDRESS_PLANT + id * ChemistStruct.STRUCT_LEN_PLANT, data, 0, ChemistStruct.STRUCT_LEN_PLANT);
            byte[] calculations;
            if (Calculations.TryGetValue(id, out calculations))
                Array.Copy(calculations, 0, data, ChemistStruct.STRUCT_LEN_PLANT, calculations.Length);
            int offset = 0;
            for (int n = 0; n < PlantPackets.Length; n++)
            {
                byte[] packet = new byte[4 + PlantPackets[n]];
                packet[0] = 0x0B;
                packet[1] = 0x0B;
                packet[2] = (byte)n;
                packet[3] = (byte)PlantPackets.Length;
                Array.Copy(data, offset, packet, 4, PlantPackets[n]);
                offset += PlantPacketsPitot[n];
                Reply(packet);
            }
        }

        private void Reply(params byte[] payload)
        {
            ushort crc = CRC.CalcCRC(payload, CRC.CRC_PASSWORD_2);
            byte[] frame = new byte[payload.Length + 2];
            Array.Copy(payload, frame, payload.Length);
            frame[payload.Length] = (byte)(crc >> 8);
            frame[payload.Length + 1] = (byte)crc;
            if (CorruptReplies > 0)
            {
                CorruptReplies--;
                frame[payload.Length - 1] ^= 0x5A;
            }
            Write(frame);
        }

        private void Save()
        {
            if (DumpFile != null)
                File.WriteAllBytes(DumpFile, Memory);
        }
    }
}
