/*
 * Binds a license string to the serial number of the volume the application started from.
 * GetPublicKey turns that serial into a 24-digit code. CreateLicense encrypts the code's 8 bytes
 * with TripleDES in ECB mode, keyed by the MD5 hash of a password, and writes the 16-byte result
 * as two 13-character base-35 numbers. CheckLicense reverses those steps and accepts the license
 * only when the decrypted text equals the current volume serial, then keeps it for the License
 * property. The digits string is the alphabet for both base-35 conversions, so changing it
 * invalidates every issued license.
 */
namespace LicenseClass {
    using System.Security.Cryptography;
    using System.Text;
    using System;
    using System.Runtime.InteropServices;

    public class LicenseClass {
        [DllImport("iphlpapi.dll", ExactSpelling=true)]
        public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);
        //--- Begin GetDriveSerial
        [DllImport("kernel32.dll")]
        private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, UInt32 VolumeNameSize, ref UInt32 VolumeSerialNumber, ref UInt32 MaximumComponentLength, ref UInt32 FileSystemFlags, StringBuilder FileSystemNameBuffer, UInt32 FileSystemNameSize);
        //--- End GetDriveSerial
        private string digits = "678PQUMN9AJKLB201XEFIRSVYGH534CTDWZ";
        /// <summary>
        /// Holds the last license that passed CheckLicenseInternal and stays empty until then.
        /// </summary>
        private string m_license = string.Empty;
        private bool CheckLicenseInternal(string license, string password) {
            TripleDESCryptoServiceProvider provider;
            MD5CryptoServiceProvider hash_md5 = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, which TripleDES accepts as a two-key key. CreateLicense must
            // derive the key the same way, or decryption fails.
            byte[] key = hash_md5.ComputeHash(Encoding.ASCII.GetBytes(password));
            hash_md5 = null;

            provider = new TripleDESCryptoServiceProvider();
            provider.Key = key;
            provider.Mode = CipherMode.ECB;
            byte[] input_bytes = new byte[16];
            string public_key = string.Empty;
            string built_public_key = string.Empty;
            ulong public_key_p1 = 0;
            ulong public_key_p2 = 0;
            // Each half is 13 base-35 characters, as written by CreateLicense, and together the
            // halves carry the 16 ciphertext bytes.
            if (license.Length == 26) {
                public_key = license.Substring(0, 13);
                built_public_key = license.Substring(13, 13);
            }
            else {
                return false;
            }
            public_key_p1 = UlongFromN(public_key, 35);
            public_key_p2 = UlongFromN(built_public_key, 35);
            //--
            for (int i = 0; i < 8; i++) {
                input_bytes[(8 - i) - 1] = (byte) (public_key_p1 & 0xff);
                input_bytes[(16 - i) - 1] = (byte) (public_key_p2 & 0xff);
                public_key_p1 = public_key_p1 >> 8;
                public_key_p2 = public_key_p2 >> 8;
            }
            string output = string.Empty;
            //--
            try {
                // The 16 bytes are one data block plus the padding block added on encryption. A
                // wrong password or an altered license can make padding removal throw. The catch
                // then leaves output empty, so the comparison below fails.
                output = Encoding.ASCII.GetString(provider.CreateDecryptor().TransformFinalBlock(input_bytes, 0, (int)input_bytes.Length));
            }
            catch {
                
            }
            // Only the first character of the startup path is used, taken as the drive letter.
            string volumeSerialNumberString = GetVolumeSerial(
                        System.Windows.Forms.Application.StartupPath.Substring(0, 1)
                    );
            bool retVal;
            if (output == volumeSerialNumberString) {
                retVal = true;
            }
            else {
                retVal = false;
            }
            if (retVal) {
                m_license = license;
            }
            return retVal;
        }

        public bool CheckLicense(string license, string password) {
                             
            if (CheckLicenseInternal(license, password)) {
                return true;
            }
            else {
                return false;
            }
        }
        public string CreateLicense(string public_key, string password) {
            byte[] public_key_bytes = new byte[8];
            for (int i = 0; i < 8; i++) {
                try {
                    // Each of the 8 bytes comes from three decimal digits, so "049" gives 49. A
                    // string too short or a value over 255 throws, and the method then returns an
                    // empty license.
                    public_key_bytes[i] = byte.Parse(public_key.Substring(i * 3, 3));
                }
                catch {
                    return "";
                }
            }
            TripleDESCryptoServiceProvider provider;
            MD5CryptoServiceProvider hash_md5 = new MD5CryptoServiceProvider();
            byte[] key = hash_md5.ComputeHash(
                            Encoding.ASCII.GetBytes(password));
            hash_md5 = null;
            provider = new TripleDESCryptoServiceProvider();
            provider.Key = key;
            provider.Mode = CipherMode.ECB;
            byte[] input_bytes = public_key_bytes;
            // With the default padding, 8 input bytes encrypt to 16 output bytes, which the loop
            // below splits into two values.
            byte[] output_bytes = provider.CreateEncryptor()
                                  .TransformFinalBlock(input_bytes, 0, (int)input_bytes.Length);
            string license = string.Empty;
            ulong public_key_p1 = 0;
            ulong public_key_p2 = 0;
            for (int i = 0; i < 8; i++) {
                public_key_p1 = (ulong)((public_key_p1 << 8) + output_bytes[i]);
                public_key_p2 = (ulong)((public_key_p2 << 8) + output_bytes[8 + i]);
            }
            string public_key_string = UlongToN(public_key_p1, 35);
            string built_public_key = UlongToN(public_key_p2, 35);
            // Pads with digits[0], which UlongFromN reads as zero, so the value is unchanged.
            // Thirteen base-35 places are enough to hold any ulong.
            while (public_key_string.Length < 13)
                public_key_string = digits.Substring(0, 1) + public_key_string;
            while (built_public_key.Length < 13)
                built_public_key = digits.Substring(0, 1) + built_public_key;
            license = public_key_string + built_public_key;
            return license;
        }
        /// <summary>
        /// Repeated division produces the remainders from least to most significant, and each is
        /// prepended as its character in digits.
        /// </summary>
        private string UlongToN(ulong number, ulong b) {
            if (number == (ulong)0) {
                return Convert.ToString(0);
            }
            int temp = 0;
            string retval = null;
            while (number != (ulong)0) {
                temp = (int)(number % b);
                number /= b;
                retval = digits.Substring(temp, 1) + retval;
            }
            return retval;
        }
        private ulong UlongFromN(string number, ulong b) {
            if (number == string.Empty) {
                return 0;
            }
            int position = 0;
            ulong retval = 0;
            for (int i = 0; i < number.Length; i++) {
                // The character's index in digits is its digit value.
                for (int j = 0; j < digits.Length; j++) {
                    if (number[i] == digits[j])
                        position = j;
                }
                retval = (ulong)((retval * b) + (ulong)position);
            }
            return retval;
        }
        public string GetPublicKey() {
            string temp = GetVolumeSerial(
                        System.Windows.Forms.Application.StartupPath.Substring(0, 1)
                    );
            // Forces exactly 8 characters so the code is always 24 digits. For example, serial
            // "1A2B3C4D" gives 049065050066051067052068.
            while (temp.Length < 8)
                temp += "0";
            if (temp.Length > 8) {
                temp = temp.Substring(0, 8);
            }
            byte[] temp_arr = Encoding.ASCII.GetBytes(temp);
            string retval = "";
            for (int i = 0; i < 8; i++) {
                retval += temp_arr[i].ToString("000");
            }
            return retval;
        }
        private string GetVolumeSerial(string strDriveLetter) {
            uint serNum = 0;
            uint maxCompLen = 0;
            StringBuilder VolLabel = new StringBuilder(256);
            UInt32 VolFlags = new UInt32();
            StringBuilder FSName = new StringBuilder(256);
            strDriveLetter += ":\\";
            // serNum starts at 0, so when the call writes no serial the result is "00000000".
            GetVolumeInformation(strDriveLetter, VolLabel, (UInt32)VolLabel.Capacity, ref serNum, ref maxCompLen, ref VolFlags, FSName, (UInt32)FSName.Capacity);
            // X2 gives at least two hex digits and PadLeft makes eight. A uint never needs more
            // than eight, so the result is always 8 uppercase hex characters.
            string temp1 = string.Format("{0:X2}", serNum);
            string temp2 = temp1.PadLeft(8, '0');
            return temp2;
        }
        public string License {
            get {
                return m_license;
            }
        }
    }
}
