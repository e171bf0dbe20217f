// Stand-in for an STM32F10x module in its serial bootloader (a device), on the device side of the
// serial test bench. It answers the commands that LoraUpdaterDll's STM32F10xxx sends: the 0x7F
// sync, Get, Read Memory, Write Memory, Erase, Extended Erase, Write Unprotect, Readout Protect
// and Readout Unprotect, with ACK (0x79) or NACK (0x1F), and keeps a flash memory of 1 MB at
// 0x08000000, so a read-back returns what was written. Readout protection refuses reads and
// writes; removing it erases the flash, as on the chip.
using System;
using System.IO;
using SerialBench;

namespace Stm32Bootloader
{
    public class Stm32Bootloader : DeviceSide
    {
        public const int FlashStart = 0x08000000;
        /// <summary>
        /// Write Unprotect (0x73), Readout Protect (0x82) and Readout Unprotect (0x92) each end
        /// with two ACKs, and then this stub goes on serving. The chip resets after these commands,
        /// so a host talking to it must sync with 0x7F again.
        /// </summary>
        public const int PageSize = 0x800;
        private const byte ACK = 0x79, NACK = 0x1F;
        private static readonly byte[] Commands = { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x43, 0x63, 0x73, 0x82, 0x92 };

        public byte[] Flash = new byte[0x100000];
        public bool ReadoutProtected;

        public Stm32Bootloader()
        {
            Erase(0, Flash.Length);
        }

        static void Main(string[] args)
        {
            Run(new Stm32Bootloader(), args);
        }

        protected override void Serve()
        {
            byte command = ReadByte();
            if (command == 0x7F)
            {
                Write(ACK);
                return;
            }
            if (ReadByte() != (byte)(command ^ 0xFF))
            {
                Write(NACK);
                return;
            }
            switch (command)
            {
                case 0x00:
                    Write(ACK, (byte)Commands.Length, 0x22);
                    Write(Commands);
                    Write(ACK);
                    break;
                case 0x11:
                    ReadMemory();
                    break;
                case 0x31:
                    WriteMemory();
                    break;
                case 0x43:
                    EraseMemory();
                    break;
                case 0x44:
                    ExtendedErase();
                    break;
                case 0x73:
                    Write(ACK, ACK);
                    break;
                case 0x82:
                    ReadoutProtected = true;
                    Write(ACK, ACK);
                    break;
                case 0x92:
                    Write(ACK);
                    Erase(0, Flash.Length);
                    ReadoutProtected = false;
                    Write(ACK);
                    break;
                default:
                    Write(NACK);
                    break;
            }
        }

        /// <summary>
        /// First steps of Read and Write Memory: refused under readout protection, then the 4-byte
        /// address with its XOR checksum. Gives the flash offset, or -1 after a NACK.
        /// </summary>
        private int StartTransfer()
        {
            if (ReadoutProtected)
            {
                Write(NACK);
                return -1;
            }
            Write(ACK);
            byte[] address = ReadBytes(4);
            byte checksum = ReadByte();
            int offset = ((address[0] << 24) | (address[1] << 16) | (address[2] << 8) | address[3]) - FlashStart;
            if ((address[0] ^ address[1] ^ address[2] ^ address[3]) != checksum || offset < 0 || offset >= Flash.Length)
            {
                Write(NACK);
                return -1;
            }
            Write(ACK);
            return offset;
        }

        private void ReadMemory()
        {
            int offset = StartTransfer();
            if (offset < 0)
                return;
            byte count = ReadByte();
            if (ReadByte() != (byte)(count ^ 0xFF) || offset + count + 1 > Flash.Length)
            {
                Write(NACK);
                return;
            }
            byte[] reply = new byte[count + 2];
            reply[0] = ACK;
            Array.Copy(Flash, offset, reply, 1, count + 1);
            Write(reply);
        }

        private void WriteMemory()
        {
            int offset = StartTransfer();
            if (offset < 0)
                return;
            byte count = ReadByte();
            byte[] data = ReadBytes(count + 1);
            byte checksum = count;
            foreach (byte b in data)
                checksum ^= b;
            if (ReadByte() != checksum || offset + data.Length > Flash.Length)
            {
                Write(NACK);
                return;
            }
            Array.Copy(data, 0, Flash, offset, data.Length);
            Dump();
            Write(ACK);
        }

        private void EraseMemory()
        {
            Write(ACK);
            byte count = ReadByte();
            byte[] pages = count == 0xFF ? new byte[0] : ReadBytes(count + 1);
            byte checksum = count == 0xFF ? (byte)0 : count;
            foreach (byte page in pages)
                checksum ^= page;
            if (ReadByte() != (count == 0xFF ? (byte)0x00 : checksum))
            {
                Write(NACK);
                return;
            }
            if (count == 0xFF)
                Erase(0, Flash.Length);
            foreach (byte page in pages)
                Erase(page * PageSize, PageSize);
            Write(ACK);
        }

        private void ExtendedErase()
        {
            Write(ACK);
            byte[] n = ReadBytes(2);
            int count = (n[0] << 8) | n[1];
            byte checksum = (byte)(n[0] ^ n[1]);
            byte[] pages = count >= 0xFFF0 ? new byte[0] : ReadBytes((count + 1) * 2);
            foreach (byte b in pages)
                checksum ^= b;
            if (ReadByte() != checksum)
            {
                Write(NACK);
                return;
            }
            if (count >= 0xFFF0)
                Erase(0, Flash.Length);
            for (int i = 0; i < pages.Length; i += 2)
                Erase(((pages[i] << 8) | pages[i + 1]) * PageSize, PageSize);
            Write(ACK);
        }

        private void Erase(int offset, int length)
        {
            for (int i = offset; i < offset + length && i < Flash.Length; i++)
                Flash[i] = 0xFF;
            Dump();
        }

        private void Dump()
        {
            if (DumpFile != null)
                File.WriteAllBytes(DumpFile, Flash);
        }
    }
}
