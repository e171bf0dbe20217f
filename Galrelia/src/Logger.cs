using System;
using System.IO;

namespace Galrelia
{
    /// <summary>
    /// Registro degli eventi e degli errori, nel file Galrelia.log accanto al programma
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void AddLog(bool error, string source, string message)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "Galrelia.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (error ? "ERROR" : "INFO") + "\t" + source + "\t" + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // il registro non deve mai fermare il programma
            }
        }
    }
}
