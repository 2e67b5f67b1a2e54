/*
 * Runs the service host as a mono-service daemon with its own lock file, then polls until its port
 * is listening. Dispose kills the process id read from that lock file and polls until the port
 * closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// Starts AdImportServiceHost.exe under mono-service, as the README does, and stops it.
    /// </summary>
    internal sealed class ServiceHostProcess : IDisposable
    {
        public const int Port = 8523;
        /// <summary>
        /// A unique lock file per instance means Dispose kills only the host this instance started.
        /// </summary>
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".lock");

        public ServiceHostProcess()
        {
            var folder = Path.GetDirectoryName(typeof(ServiceHostProcess).Assembly.Location);
            var start = new ProcessStartInfo("mono-service", "-l:" + _lockFile + " AdImportServiceHost.exe") { WorkingDirectory = folder, UseShellExecute = false };
            // The launcher exiting doesn't mean the host is listening yet, hence the poll.
            Process.Start(start).WaitForExit();
            WaitForPort(true);
        }

        public void Dispose()
        {
            Process.Start("kill", File.ReadAllText(_lockFile).Trim()).WaitForExit();
            WaitForPort(false);
        }

        /// <summary>
        /// Reads the listening sockets instead of connecting: Mono's net.tcp listener stops
        /// answering after a connection that closes before its preamble.
        /// </summary>
        private static void WaitForPort(bool open)
        {
            // /proc/net/tcp shows ports as four uppercase hex digits, so 8523 becomes ":214B".
            var local = ":" + Port.ToString("X4");
            for (var i = 0; i < 100; i++)
            {
                // Field 1 is the local address and field 3 the state, where 0A means listening.
                var listening = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.SelectMany(File.ReadLines)
                    .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Any(fields => fields.Length > 3 && fields[1].EndsWith(local) && fields[3] == "0A");
                if (listening == open) return;
                // 100 polls of 200 ms give about 20 seconds before the timeout.
                Thread.Sleep(200);
            }
            throw new TimeoutException("The service host did not " + (open ? "open" : "close") + " port " + Port);
        }
    }
}
