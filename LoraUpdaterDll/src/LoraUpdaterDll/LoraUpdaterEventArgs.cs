/*
 * Carries one progress message, whether an update is running, and whether to overwrite the last
 * shown row.
 */
using System;

namespace LoraUpdaterDll
{
    public class LoraUpdaterEventArgs : EventArgs
    {
        public bool IsUpdating { get; set; }
        public string Info { get; set; }
        public bool ReplaceLastRow { get; set; }

        public LoraUpdaterEventArgs()
        { }        
    }
}
