/*
 * Computes and checks a 16-bit CRC on frames, optionally mixing a password's ASCII bytes into the
 * checksum without sending them. CalcCRC appends the password after the data, and CheckCRC inserts
 * it just before the two trailing CRC bytes. A frame sealed with CalcCRC's result therefore checks
 * to zero with the same password.
 */
using System;
using System.Text;

namespace Galrelia
{
    class CRC
    {
        public const string CRC_EEPROM = "CRC_EEPROM_PLACEHOLDER";
        public const string CRC_FLEX_SENSOR_ID = "CRC_FLEX_SENSOR_ID_PLACEHOLDER";
        public const string CRC_FLEX_SENSOR_CAL = "CRC_FLEX_SENSOR_CAL_PLACEHOLDER";
        public const string CRC_PASSWORD_0 = "";
        public const string CRC_PASSWORD_1 = "CRC_PASSWORD_1_PLACEHOLDER";
        public const string CRC_PASSWORD_2 = "CRC_PASSWORD_2_PLACEHOLDER";

        /// <summary>
        /// Returns the CRC of buf followed by the password bytes; a new array is built for a
        /// non-empty password, so buf is left unchanged.
        /// </summary>
        public static ushort CalcCRC(byte[] buf, string password)
        {
            byte[] pass = Encoding.ASCII.GetBytes(password);
            byte[] new_buf = null;
            if (pass.Length == 0)
                new_buf = buf;
            else
            {
                new_buf = new byte[buf.Length + pass.Length];
                Buffer.BlockCopy(buf, 0, new_buf, 0, buf.Length);
                Buffer.BlockCopy(pass, 0, new_buf, buf.Length, pass.Length);
            }
            return CalcCRCAlg(new_buf, 0, new_buf.Length);
        }

        /// <summary>
        /// Byte-at-a-time CRC-16, polynomial 0x1021, start value 0 and no final XOR, over
        /// buffer[start..end).
        /// </summary>
        private static ushort CalcCRCAlg(byte[] buffer, int start, int end)
        {
            ushort crc = 0;
            for (int i = start; i < end; i++)
            {

                crc = (ushort)((byte)(crc >> 8) | (crc << 8));
                crc ^= buffer[i];
                crc ^= (ushort)((byte)(crc & 0xff) >> 4);
                crc ^= (ushort)(crc << 12);
                crc ^= (ushort)((crc & 0xff) << 5);
            }
            return crc;
        }

        /// <summary>
        /// Returns true on the first of four checks that passes, in the order shown.
        /// </summary>
        public static bool CheckCRC(byte[] buf)
        {
            if (CheckCRC(buf, ""))
                return true;
            else if (CheckCRC(buf, CRC_PASSWORD_1))
                return true;
            else if (CheckCRC(buf, CRC_PASSWORD_2))
                return true;
            else if (CheckCRC(buf, CRC_EEPROM))
                return true;
            return false;
        }

        /// <summary>
        /// buf must hold at least its two CRC bytes. Example: a 6-byte frame and a 3-byte password
        /// give payload 0–3, password 4–6, CRC 7–8.
        /// </summary>
        private static bool CheckCRC(byte[] buf, string password)
        {
            byte[] pass = Encoding.ASCII.GetBytes(password);
            byte[] new_buf = null;
            if (pass.Length == 0)
                new_buf = buf;
            else
            {
                new_buf = new byte[buf.Length + pass.Length];
                Buffer.BlockCopy(buf, 0, new_buf, 0, buf.Length - 2);
                Buffer.BlockCopy(pass, 0, new_buf, buf.Length - 2, pass.Length);
                Buffer.BlockCopy(buf, buf.Length - 2, new_buf, new_buf.Length - 2, 2);
            }
            // A message followed by its own CRC, high byte first, leaves a CRC of zero when
            // intact.
            return CalcCRCAlg(new_buf, 0, new_buf.Length) == 0x0000;
        }

        public static bool CheckCRCEEprom(byte[] buf)
        {
            return CheckCRC(buf, CRC_EEPROM);
        }
    }
}
