/*
 * Exposes COM-visible static entry points that forward a firmware update request to the shared
 * ApplicationModel instance and turn any exception into false. It also holds the Device enum that
 * picks which HEX record receives the SIN bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace LoraUpdaterDll
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public static class Utils
    {
        /// <summary>
        /// The device byte is cast straight to Device, so 0 means LoRa and 1 Dali2.
        /// </summary>
        public static bool SyncStartUpdateFirmwareProcedure([MarshalAs(UnmanagedType.LPWStr)] string loraSerialPort, [MarshalAs(UnmanagedType.LPWStr)] string firmwarePath,
            [MarshalAs(UnmanagedType.I2)]byte sin1, [MarshalAs(UnmanagedType.I2)]byte sin2, [MarshalAs(UnmanagedType.I2)]byte sin3, [MarshalAs(UnmanagedType.Bool)]bool sinenable, [MarshalAs(UnmanagedType.I2)]byte device, [MarshalAs(UnmanagedType.Bool)]bool checkFirmwareDownload)
        {
            try { return ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(loraSerialPort, firmwarePath, sin1, sin2, sin3, sinenable, (Device)device, checkFirmwareDownload); }
            catch (Exception)
            { return false; }
        }
        /// <summary>
        /// Same body as SyncStartUpdateFirmwareProcedure; both names reach the same call.
        /// </summary>
        public static bool SyncLoraFirmwareUpdateUcs([MarshalAs(UnmanagedType.LPWStr)] string loraSerialPort, [MarshalAs(UnmanagedType.LPWStr)] string firmwarePath,
            [MarshalAs(UnmanagedType.I2)]byte sin1, [MarshalAs(UnmanagedType.I2)]byte sin2, [MarshalAs(UnmanagedType.I2)]byte sin3, [MarshalAs(UnmanagedType.Bool)]bool sinenable, [MarshalAs(UnmanagedType.I2)]byte device, [MarshalAs(UnmanagedType.Bool)]bool checkFirmwareDownload)
        {
            try { return ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(loraSerialPort, firmwarePath, sin1, sin2, sin3, sinenable, (Device)device, checkFirmwareDownload); }
            catch (Exception)
            { return false; }
        }

        public enum Device
        {
            LoRa,
            Dali2
        }
    }
}
