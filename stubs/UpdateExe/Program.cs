// Stand-in for update.exe, the maker's installer that Galrelia starts after downloading an update
// (another program). It only records the arguments it was started with, one run per line, in
// update.log beside itself.
using System;
using System.IO;

namespace UpdateExe
{
    static class Program
    {
        static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log");
            File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        }
    }
}
