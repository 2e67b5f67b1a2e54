using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// Starts AdImportServiceHost.exe under mono-service, as the README does, and stops it.
    /// </summary>
    internal sealed class ServiceHostProcess : IDisposable
    {
        public const int Port = 8523;
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".lock");

        public ServiceHostProcess()
        {
            var folder = Path.GetDirectoryName(typeof(ServiceHostProcess).Assembly.Location);
            var start = new ProcessStartInfo("mono-service", "-l:" + _lockFile + " AdImportServiceHost.exe") { WorkingDirectory = folder, UseShellExecute = false };
            Process.Start(start).WaitForExit();
            WaitForPort(true);
        }

        public void Dispose()
        {
            Process.Start("kill", File.ReadAllText(_lockFile).Trim()).WaitForExit();
            WaitForPort(false);
        }

        private static void WaitForPort(bool open)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        if (open) return;
                }
                catch (SocketException)
                {
                    if (!open) return;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("The service host did not " + (open ? "open" : "close") + " port " + Port);
        }
    }
}
