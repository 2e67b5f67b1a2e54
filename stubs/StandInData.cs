// Stand-in helper: where the stand-ins in stubs/ keep their state. Not part of any Windows API.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    /// <summary>
    /// The folder named by STANDIN_DATA (default: "standin-data" under the temp folder). A file
    /// that is missing there is seeded from the sample embedded in the stand-in assembly.
    /// </summary>
    internal static class StandInData
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("STANDIN_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "standin-data");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The hosts the stand-ins serve: this machine by loopback, name or one of its addresses.
        /// </summary>
        public static bool IsThisMachine(string host)
        {
            host = host.Trim('[', ']');
            var machine = Dns.GetHostName();
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Equals(machine, StringComparison.OrdinalIgnoreCase)
                || host.StartsWith(machine + ".", StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
                return false;
            return IPAddress.IsLoopback(address) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(address));
        }

        private static readonly object Gate = new object();

        /// <summary>
        /// Reads a data file afresh on every call, so several processes share one state; a file
        /// being written by another process is retried.
        /// </summary>
        public static XDocument Load(string name)
        {
            var path = File(name);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    lock (Gate)
                        return XDocument.Load(path);
                }
                catch (IOException)
                {
                    if (attempt > 20) throw;
                    Thread.Sleep(50);
                }
            }
        }

        public static void Save(string name, XDocument doc)
        {
            var path = File(name);
            lock (Gate)
            {
                var temp = path + "." + Guid.NewGuid().ToString("N");
                doc.Save(temp);
                System.IO.File.Copy(temp, path, true);
                System.IO.File.Delete(temp);
            }
        }

        public static string File(string name)
        {
            var path = Path.Combine(Folder, name);
            if (!System.IO.File.Exists(path))
            {
                using (var sample = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var target = System.IO.File.Create(path))
                    sample.CopyTo(target);
            }
            return path;
        }
    }
}
