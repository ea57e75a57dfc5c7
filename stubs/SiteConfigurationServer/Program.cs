// Replacement for the site-configuration server's program: serves the sites folder until it is stopped.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Torritix.SupportAssist.SiteConfigurationServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the prefix (default http://127.0.0.1:5080/) and the sites folder (default its own sites/).
        /// </summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            string sitesFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "sites");
            using RSA signingKey = RSA.Create();
            signingKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SupportAssist.key")));

            using SiteConfigurationServer server = new SiteConfigurationServer(prefix, sitesFolder, signingKey);
            server.Start();
            Console.WriteLine($"Serving {sitesFolder} on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
