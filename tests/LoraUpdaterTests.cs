/*
 * Runs the firmware update of a LoRa module end to end against a simulated STM32 bootloader on a
 * bench port, then inspects the simulated flash. The test class is its own status notifier:
 * progress lines from the asynchronous update are collected under a lock, and a final success or
 * error line releases the waiting test. The update is run synchronously, asynchronously with a
 * serial number patched into the image, and from a bad port or a missing file, where nothing may
 * reach flash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LoraUpdaterDll;
using STM32F10xxx_Programming;
using Xunit;

namespace Tests
{
    public class LoraUpdaterTests : IStatusNotifier
    {
        /// <summary>
        /// Written from the notifier callback under a lock, and read by the test only after _done
        /// is set.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Set once a line reports success or error. WaitOne then returns true, while a timeout
        /// returns false and fails the assertion.
        /// </summary>
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        void IStatusNotifier.NotifyEventStatus(LoraUpdaterEventArgs evtArgs)
        {
            lock (_lines) _lines.Add(evtArgs.Info);
            if (evtArgs.Info.Contains("SUCCESSFULLY") || evtArgs.Info.Contains("ERROR"))
                _done.Set();
        }

        /// <summary>
        /// Builds a hex image with 16 data bytes at flash offset 0 and a three-byte record of 0xFF
        /// at 0xCC, where the serial number is patched in.
        /// </summary>
        private static string MakeHex()
        {
            string file = Path.Combine(Path.GetTempPath(), "lora" + Guid.NewGuid().ToString("N") + ".hex");
            File.WriteAllLines(file, new[] {
                ":020000040800F2",
                ":1000000000010203040506070809AABBCCDDEEFFC8",
                ":0300CC00FFFFFF34",
                ":00000001FF" });
            return file;
        }

        [Fact]
        public void Update_WritesTheHexFileIntoTheModule()
        {
            string hex = MakeHex();
            Stm32Bootloader.Stm32Bootloader module = new Stm32Bootloader.Stm32Bootloader();
            using (Bench bench = new Bench(8, module))
                Assert.True(ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(bench.Port, hex, 0, 0, 0, false, Utils.Device.LoRa, true));
            IntelHexFile file = new IntelHexFile(hex);
            // Gives the image's position relative to the start of flash, so the comparison lines
            // up with the module's flash array. A hex file that starts at FlashStart gives an
            // offset of 0.
            int offset = file.AddressOffset - Stm32Bootloader.Stm32Bootloader.FlashStart;
            Assert.Equal(file.TargetMemory, module.Flash.Skip(offset).Take(file.TargetMemory.Length).ToArray());
            // The update must leave readout protection off.
            Assert.False(module.ReadoutProtected);
        }

        [Fact]
        public void UpdateWithSin_PatchesTheSerialRecord()
        {
            string hex = MakeHex();
            Stm32Bootloader.Stm32Bootloader module = new Stm32Bootloader.Stm32Bootloader();
            using (Bench bench = new Bench(8, module))
            {
                ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(bench.Port, hex, 0x11, 0x22, 0x33, true, Utils.Device.LoRa, true, this);
                // Allows up to a minute for the asynchronous update to report its outcome.
                Assert.True(_done.WaitOne(60000));
            }
            // The status text shows the serial bytes 0x11, 0x22 and 0x33 in decimal.
            Assert.Contains("LoRa update, SIN 17.34.51", _lines);
            Assert.Contains(_lines, l => l.Contains("FIRMWARE UPDATE SUCCESSFULLY"));
            Assert.DoesNotContain("Something wrong...", _lines);
            // 03+00+CC+00+11+22+33 = 0x135, whose two's complement is 0xCB
            string patched = Path.Combine(Directory.GetCurrentDirectory(), "Temp", "TempFirmware.hex");
            // The patched copy is written under Temp in the working directory, with the new bytes
            // and a recomputed checksum.
            Assert.Contains(":0300CC00112233CB", File.ReadAllLines(patched));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33 }, module.Flash.Skip(0xCC).Take(3).ToArray());
            // A byte outside the serial record keeps its value from the image.
            Assert.Equal(0x09, module.Flash[9]);
        }

        [Fact]
        public void Update_OnAPortWithNoBridgeOrFromAMissingFile_FailsAndWritesNothing()
        {
            Stm32Bootloader.Stm32Bootloader module = new Stm32Bootloader.Stm32Bootloader();
            string missing = Path.Combine(Path.GetTempPath(), "missing" + Guid.NewGuid().ToString("N") + ".hex");
            using (Bench bench = new Bench(8, module))
            {
                // A port with no bridge fails even when the file is valid.
                Assert.False(Utils.SyncStartUpdateFirmwareProcedure("/dev/ttyUSB98", MakeHex(), 1, 2, 3, true, (byte)Utils.Device.Dali2, false));
                Assert.False(ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(bench.Port, missing, 0, 0, 0, false, Utils.Device.LoRa, true));
                // The Utils entry point also refuses the missing file.
                Assert.False(Utils.SyncStartUpdateFirmwareProcedure(bench.Port, missing, 1, 2, 3, true, (byte)Utils.Device.LoRa, true));
                // the failure reaches the notifier given
                ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(bench.Port, missing, 0, 0, 0, false, Utils.Device.LoRa, true, this);
                Assert.True(_done.WaitOne(30000));
                Assert.Contains(_lines, l => l.Contains("ERROR ON FIRMWARE UPDATE"));
            }
            // Every flash byte is still 0xFF, the erased state, so none of the failing calls wrote
            // anything.
            Assert.True(module.Flash.All(b => b == 0xFF));
        }
    }
}
