/*
 * Tests the firmware update entry points against a Wm15Bootloader module that a Bench serves on
 * its Port. Each test writes a random temporary firmware file, runs an update through
 * ApplicationModel.Instance or Utils, and then checks what the module received and whether it
 * booted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Wm15FwUpdateDll;
using Xunit;

namespace Tests
{
    public class Wm15UpdaterTests
    {
        private static string MakeFirmware(int length)
        {
            string file = Path.GetTempFileName();
            byte[] data = new byte[length];
            // Seeding with the length makes equal lengths give equal bytes, and a length of 0
            // gives an empty file.
            new Random(length).NextBytes(data);
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void Update_SendsTheFirmwareAndBoots()
        {
            string firmware = MakeFirmware(1300);
            Wm15Bootloader.Wm15Bootloader module = new Wm15Bootloader.Wm15Bootloader();
            using (Bench bench = new Bench(6, module))
                Assert.True(ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(bench.Port, firmware));
            // The module is checked after the bench is disposed, so it must keep every byte it
            // received.
            Assert.Equal(File.ReadAllBytes(firmware), module.Firmware.ToArray());
            Assert.True(module.Booted);
        }

        [Fact]
        public void AsyncUpdate_RaisesUpdateFirmwareChanged()
        {
            List<string> lines = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            // The update ends with an event whose IsUpdating is false, which releases the wait
            // below.
            EventHandler<Wm15FwUpdateEventArgs> handler = (s, e) => { lines.Add(e.Info); if (!e.IsUpdating) done.Set(); };
            Wm15Bootloader.Wm15Bootloader module = new Wm15Bootloader.Wm15Bootloader();
            ApplicationModel.Instance.UpdateFirmwareChanged += handler;
            try
            {
                using (Bench bench = new Bench(6, module))
                {
                    ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(bench.Port, MakeFirmware(600));
                    // The 30-second limit makes a stalled update fail the test instead of hanging
                    // it.
                    Assert.True(done.WaitOne(30000));
                }
            }
            finally
            {
                // The handler must come off the shared instance, or later updates would keep
                // adding to this test's list.
                ApplicationModel.Instance.UpdateFirmwareChanged -= handler;
            }
            Assert.Contains("Erase done", lines);
            Assert.Contains("Firmware downloading... 600 / 600 Bytes", lines);
            // The success message must be the last event.
            Assert.Equal("Firmware update successfully", lines[lines.Count - 1]);
            Assert.Equal(600, module.Firmware.Count);

            // started again with no one listening
            module = new Wm15Bootloader.Wm15Bootloader();
            using (Bench bench = new Bench(6, module))
            {
                ApplicationModel.Instance.AsyncStartUpdateFirmwareProcedureWithEvent(bench.Port, MakeFirmware(600));
                // With no handler attached, the end of the update is seen by polling
                // module.Booted.
                Assert.True(SpinWait.SpinUntil(() => module.Booted, 30000));
            }
        }

        [Fact]
        public void Update_FailsOnAMissingPortOrAnEmptyFile()
        {
            // Both entry points must return false for a port that can't be opened, not throw.
            Assert.False(ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure("/dev/ttyUSB97", MakeFirmware(10)));
            Assert.False(Utils.SyncWm15StartUpdateFirmwareProcedureUcs("/dev/ttyUSB97", MakeFirmware(10)));
            Wm15Bootloader.Wm15Bootloader module = new Wm15Bootloader.Wm15Bootloader();
            using (Bench bench = new Bench(6, module))
                Assert.False(ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(bench.Port, MakeFirmware(0)));
            // An empty file must not lead the module to boot.
            Assert.False(module.Booted);
        }
    }
}
