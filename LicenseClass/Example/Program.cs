using System;

namespace LicenseExample
{
    /// <summary>
    /// Prints this machine's public key, then checks the licence given on the command line
    /// (second argument: the password it was made for).
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            LicenseClass.LicenseClass license = new LicenseClass.LicenseClass();
            Console.WriteLine("Public key: " + license.GetPublicKey());
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: LicenseExample.exe <licence> <password>");
                return 2;
            }
            bool ok = license.CheckLicense(args[0], args[1]);
            Console.WriteLine("Licence " + args[0] + ": " + (ok ? "accepted" : "refused"));
            return ok ? 0 : 1;
        }
    }
}
