/*
 * Checks the Intel HEX reader and writer and the licence class through round trips in temporary
 * files. A hex file is loaded, written back, reloaded and converted to another line length, and
 * each result is compared byte for byte with the first load. Input with a wrong checksum or no end
 * record must make loading return false. A licence is created from this machine's public key and
 * then checked against the password it was made with.
 */
using System;
using System.IO;
using STM32F10xxx_Programming;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void IntelHexFile_LoadsAndWritesBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hex" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, "fw.hex");
            // two data records at 0x0100 and 0x0110 behind an extended linear address of 0x0800
            File.WriteAllLines(input, new[] {
                ":020000040800F2",
                ":10010000000102030405060708090A0B0C0D0E0F77",
                ":10011000101112131415161718191A1B1C1D1E1F67",
                ":00000001FF" });
            IntelHexFile hex = new IntelHexFile();
            Assert.True(hex.LoadHexFile(input));
            // The extended linear address 0x0800, taken as the upper sixteen bits, combines with
            // the first data record's 0x0100 to give 0x08000100 as the buffer's start.
            Assert.Equal(0x08000100, hex.AddressOffset);
            Assert.Equal(128, hex.TargetMemory.Length);
            for (int i = 0; i < 32; i++)
                Assert.Equal((byte)i, hex.TargetMemory[i]);
            // The buffer is longer than the 32 bytes loaded, and the first byte past them reads
            // zero.
            Assert.Equal(0, hex.TargetMemory[32]);

            string output = Path.Combine(dir, "out.hex");
            hex.WriteBufferToHexFile(output);
            IntelHexFile back = new IntelHexFile(output);
            Assert.Equal(hex.TargetMemory, back.TargetMemory);
            Assert.Equal(hex.AddressOffset, back.AddressOffset);
            Assert.Equal(":020000040800F2", File.ReadAllLines(output)[0]);
            // Index 9 is the end record, which fits one address line followed by eight data lines
            // of 16 bytes each carrying the 128-byte buffer.
            Assert.Equal(":00000001FF", File.ReadAllLines(output)[9]);

            // 128 bytes at 24 a line: the last line holds the 8 that are left
            string converted = Path.Combine(dir, "24.hex");
            Assert.True(IntelHexFile.ConvertHexFileTo(output, 24, converted));
            Assert.Equal(hex.TargetMemory, new IntelHexFile(converted).TargetMemory);
        }

        [Fact]
        public void IntelHexFile_RefusesBadChecksumAndMissingEnd()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { ":10010000000102030405060708090A0B0C0D0E0F00", ":00000001FF" });
            // The first file's data record has a wrong checksum. The second file has valid data
            // but no end record.
            Assert.False(new IntelHexFile().LoadHexFile(file));
            File.WriteAllLines(file, new[] { ":10010000000102030405060708090A0B0C0D0E0F77" });
            Assert.False(new IntelHexFile().LoadHexFile(file));
        }

        [Fact]
        public void LicenseClass_AcceptsALicenceMadeForThisMachineAndRefusesOthers()
        {
            LicenseClass.LicenseClass license = new LicenseClass.LicenseClass();
            // A malformed public key yields an empty string instead of a licence.
            Assert.Equal("", license.CreateLicense("12x456789012345678901234", "test password"));
            // the test's own password; no licence is made for the program's
            string created = license.CreateLicense(license.GetPublicKey(), "test password");
            Assert.True(license.CheckLicense(created, "test password"));
            // A fresh instance refuses the same licence under a different password, so the
            // password is part of what the check requires.
            Assert.False(new LicenseClass.LicenseClass().CheckLicense(created, "another password"));
            Assert.False(license.CheckLicense("ABC", "test password"));
        }
    }
}
