/*
 * Starts the service host in its own process and calls it over net.tcp through the tool's client.
 * Its answers must match the library used in-process, and a host started again must answer on the
 * same port.
 */
using System.Linq;
using System.ServiceModel;
using ADImportServiceLib;
using ADImportServiceLib.Data;
using UserImportTool.AdImportService;
using Xunit;

namespace UserImportSuite.Tests
{
    public class ServiceHostTests
    {
        [Fact]
        public void TheHostServesTheLibraryOverNetTcp()
        {
            Sample.Fresh();
            var binding = new NetTcpBinding(SecurityMode.None);
            using (new ServiceHostProcess())
            {
                var client = new AdImportServiceClient(binding, new EndpointAddress("net.tcp://127.0.0.1:" + ServiceHostProcess.Port + "/AdImportService"));
                // Initialize is called first, as the in-process tests do in their constructor.
                client.Initialize();

                Assert.True(client.Ping());
                Assert.Equal(new AdImportService().GetVersion(), client.GetVersion());
                Assert.Equal(new AdImportService().GetMailboxDatabases().Select(d => d.GetFullName()), client.GetMailboxDatabases().Select(d => d.GetFullName()));
                var user = new UserData { AccountName = "remote", UserLogonName = "remote", Alias = "remote", Password = "Secret#1", DatabaseName = "Mailbox Database 01", OrganizationalUnit = Sample.Users };
                user.UserProperties.Add(new UserProperty { Name = "Hold", MappedName = "StartDateForRetentionHold", Value = "never", Type = "System.DateTime" });
                // A failing property comes back over the wire in the same message form.
                Assert.Equal("The following properties can't be set: Hold", client.CreateMailbox(user));
                client.CreateAdAccount(new UserData { AccountName = "remote", Password = "Secret#1", OrganizationalUnit = Sample.Users });
                Assert.Equal("remote", new System.DirectoryServices.DirectoryEntry("LDAP://CN=remote," + Sample.Users).Properties["sAMAccountName"].Value);
                client.Close();
            }
            // The first host has been disposed by now, so this checks that a new one serves on the
            // same Port.
            using (new ServiceHostProcess())
            {
                var client = new AdImportServiceClient(binding, new EndpointAddress("net.tcp://127.0.0.1:" + ServiceHostProcess.Port + "/AdImportService"));
                Assert.True(client.Ping());
                client.Close();
            }
        }
    }
}
