/*
 * Carries one progress report passed to IStatusNotifier.NotifyEventStatus.
 */
using System;

namespace Wm15FwUpdateDll
{
    public class Wm15FwUpdateEventArgs : EventArgs
    {
        public bool IsUpdating { get; set; }
        public string Info { get; set; }
        public bool ReplaceLastRow { get; set; }
    
    }
}
