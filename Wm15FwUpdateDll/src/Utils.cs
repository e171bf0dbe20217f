/*
 * Exposes the synchronous update to COM clients and turns any exception into false.
 */
using System;
using System.Runtime.InteropServices;

namespace Wm15FwUpdateDll
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public static class Utils
    {
        public static bool SyncWm15StartUpdateFirmwareProcedureUcs(
                                                  [MarshalAs(UnmanagedType.LPWStr)]  string wm15ConnectionPort, 
                                                  [MarshalAs(UnmanagedType.LPWStr)]  string firmwarePath)
        {
            try
            {
                // Strips every '/', '.' and '\', so a device path such as \\.\COM12 becomes COM12;
                // a null port throws here and the call returns false.
                string s = wm15ConnectionPort.Replace("/", "").Replace(".", "").Replace("\\", "");
                // The update's own result; an exception gives false too.
                return ApplicationModel.Instance.SyncStartUpdateFirmwareProcedure(s, firmwarePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
