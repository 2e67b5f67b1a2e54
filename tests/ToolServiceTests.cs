/*
 * Runs the tool's service-backed jobs against one service host, started once for the class through
 * the RunningHost fixture. The fixture resets the sample data and disposes the host process when
 * the class's tests finish. The service's state is kept as a Win32_Service entry in the sample
 * wmi.xml: SetService replaces that entry, or drops it for null, and ServiceState reads it back.
 * The tests cover a preload that starts a stopped service and imports mailboxes through it,
 * installing a missing service from a package, two install failures, and how
 * RemoteServiceController maps WMI state strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ADImportServiceLib.Data;
using UserImportTool;
using UserImportTool.Model;
using UserImportTool.ServiceInstaller;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The sample data and the service host, started once for the tool's service jobs.
    /// </summary>
    public sealed class RunningHost : IDisposable
    {
        /// <summary>
        /// The host process lives for the whole test class and is released in Dispose.
        /// </summary>
        private readonly ServiceHostProcess _host;

        public RunningHost()
        {
            Sample.Fresh();
            _host = new ServiceHostProcess();
        }

        public void Dispose()
        {
            _host.Dispose();
        }
    }

    /// <summary>
    /// Preload and import through the service host, with the service checked through WMI.
    /// </summary>
    public class ToolServiceTests : IClassFixture<RunningHost>
    {
        private static void SetService(string state)
        {
            new System.Management.ManagementObjectSearcher(new System.Management.ManagementScope(@"\\localhost\root\cimv2"), new System.Management.SelectQuery("select * from Win32_Service")).Get();
            var wmi = Sample.Data("wmi.xml");
            // Existing service entries are removed first so at most one remains, and a null state
            // leaves the service absent, as if it were not installed.
            wmi.Root.Elements("Win32_Service").Remove();
            if (state != null)
                wmi.Root.Add(new XElement("Win32_Service", new XAttribute("Name", "AdImportService"), new XAttribute("State", state)));
            // The edited document is written to the data folder named by the environment variable.
            wmi.Save(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DATA"), "wmi.xml"));
        }

        private static string ServiceState()
        {
            // Single throws when the entry is missing or duplicated, so this is only read after a
            // state has been set.
            return (string)Sample.Data("wmi.xml").Root.Elements("Win32_Service").Single().Attribute("State");
        }

        [Fact]
        public void PreloadStartsTheServiceThenImportsMailboxesThroughIt()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));
            var file = Tool.UsersFile(".csv", "Name,Alias,SamAccountName,Password,FirstName,LastName,Office,StartDateForRetentionHold",
                "Eve Stone,eve,eve,Secret#1,Eve,Stone,East,2025-01-01", "Finn Ray,finn,finn,Secret#1,Finn,Ray,West,someday");
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;

            // The service is stopped before preload so the test can see preload start it.
            SetService("Stopped");
            var properties = controller.ImportUsersPreload(file, false, c => { }, out databases, out ou, out parsed);

            Assert.Equal("Running", ServiceState());
            // Tool.Messages keeps every message, so an earlier step can be checked even after
            // later messages.
            Assert.Contains(Tool.Messages, m => m.Value == "Starting the service");
            Assert.Equal(2, databases.Length);
            Assert.Contains(properties, p => p.Name == "HiddenFromAddressListsEnabled" && p.Type == "System.Boolean");

            // The second database is chosen so the Database value on the new mailbox shows which
            // one the import used.
            controller.ImportUsers(false, Tool.Users(parsed, properties, false, ou, databases[1].GetFullName()));

            Assert.Equal("Failed to set the following properties:  The following properties can't be set: StartDateForRetentionHold", Tool.Last);
            var mailboxes = Sample.Data("exchange.xml").Root.Elements("mailbox").Select(m => m.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value)).ToList();
            Assert.Contains(mailboxes, m => m["Alias"] == "eve" && m["Database"] == databases[1].GetFullName() && m["Office"] == "East");
            Assert.Contains(mailboxes, m => m["Alias"] == "finn");
        }

        [Fact]
        public void InstallerInstallsTheMissingServiceFromThePackage()
        {
            Tool.Controller(Tool.Admin("127.0.0.1")).GetServiceClient();
            SetService(null);
            // The package sits in a fresh temporary folder, and its text content does not matter
            // to the test.
            var package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "AdImportServiceSetup.msi");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            File.WriteAllText(package, "package");
            // The deploy path is a format string whose {0} is filled with the host name, as the
            // final assert shows.
            var deploy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "{0}");
            string message;

            // The install is expected to succeed with an empty message, leave the service Running
            // and copy the package into the host's deploy folder.
            Assert.True(MSIInstaller.InstallService(package, Tool.Admin("127.0.0.1"), deploy, "AdImportService", "setup.log", (s, m) => { }, out message));

            Assert.Equal(string.Empty, message);
            Assert.Equal("Running", ServiceState());
            Assert.True(File.Exists(Path.Combine(string.Format(deploy, "127.0.0.1"), "AdImportServiceSetup.msi")));
        }

        [Fact]
        public void InstallerReportsAMissingServiceWithoutPackageAndAnUnreachableHost()
        {
            Tool.Controller(Tool.Admin("127.0.0.1")).GetServiceClient();
            SetService(null);
            string message;

            // With the service absent and no package file present, install returns false and the
            // message names the service and the host.
            Assert.False(MSIInstaller.InstallService("none.msi", Tool.Admin("127.0.0.1"), "{0}", "AdImportService", "setup.log", (s, m) => { }, out message));
            Assert.Equal("The service AdImportService is not installed on 127.0.0.1.", message);

            // An unreachable host is expected to give the RPC unavailable message instead.
            Assert.False(MSIInstaller.InstallService("none.msi", Tool.Admin("unreachable.invalid"), "{0}", "AdImportService", "setup.log", (s, m) => { }, out message));
            Assert.Equal("The RPC server is unavailable.", message);
        }

        [Fact]
        public void RemoteServiceControllerMapsWmiStates()
        {
            Tool.Controller(Tool.Admin("127.0.0.1")).GetServiceClient();
            // Each WMI state maps to the enum member of the same name without spaces, such as
            // "Start Pending" to StartPending, except "Unknown", which maps to Undefined.
            foreach (var state in new[] { "Running", "Stopped", "Paused", "Start Pending", "Stop Pending", "Continue Pending", "Pause Pending", "Unknown" })
            {
                SetService(state);
                using (var controller = new RemoteServiceController("127.0.0.1", Sample.Admin, Sample.Password, "AdImportService"))
                {
                    Assert.Equal(state == "Unknown" ? UserImportTool.ServiceInstaller.ServiceState.Undefined : (UserImportTool.ServiceInstaller.ServiceState)Enum.Parse(typeof(UserImportTool.ServiceInstaller.ServiceState), state.Replace(" ", "")), controller.GetServiceState());
                }
            }
            // From Stopped, StartService returns Success, and a new controller then finds the
            // service running and returns ServiceAlreadyRunning.
            SetService("Stopped");
            using (var controller = new RemoteServiceController("127.0.0.1", Sample.Admin, Sample.Password, "AdImportService"))
                Assert.Equal(ReturnValue.Success, controller.StartService());
            using (var controller = new RemoteServiceController("127.0.0.1", Sample.Admin, Sample.Password, "AdImportService"))
            {
                Assert.Equal(ReturnValue.ServiceAlreadyRunning, controller.StartService());
                SetService(null);
                // Refresh reads the state again after the entry was removed, so IsServiceInstalled
                // becomes false.
                controller.Refresh("127.0.0.1", Sample.Admin, Sample.Password, "AdImportService");
                Assert.False(controller.IsServiceInstalled);
            }
        }
    }
}
