/*
 * Checks the tool's credential handling through the shared controller. Tool.Controller points it
 * at new credentials and clears the collected messages, so each check reads the last status
 * message it produced.
 */
using System.Linq;
using UserImportTool.Model;
using Xunit;

namespace UserImportSuite.Tests
{
    public class ToolCredentialsTests
    {
        public ToolCredentialsTests()
        {
            Sample.Fresh();
        }

        [Fact]
        public void TestCredentialsPassesForTheAdministratorOnThisMachine()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));

            Assert.True(controller.TestCredentials(true));
            Assert.Equal("Credentials test passed", Tool.Last);
        }

        [Fact]
        public void TestCredentialsFailsWithTheCodesMessages()
        {
            var wrongPassword = Tool.Admin("127.0.0.1");
            wrongPassword.Password = "wrong";
            Assert.False(Tool.Controller(wrongPassword).TestCredentials(true));
            // A wrong password is reported as a missing domain controller.
            Assert.Equal("Credentials Test Failed. There no such domain controller", Tool.Last);

            Assert.False(Tool.Controller(Tool.Admin("nosuchhost.invalid")).TestCredentials(true));
            Assert.Equal("Credentials Test Failed. The address nosuchhost.invalid is not valid.", Tool.Last);

            Assert.False(Tool.Controller(Tool.Admin("999.1.1.1")).TestCredentials(false));
            Assert.Equal("Credentials Test Failed. The address 999.1.1.1 is not valid.", Tool.Last);
        }

        [Fact]
        public void NeedUpdateComparesHostLoginPasswordAndMode()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));

            Assert.False(controller.NeedUpdate(Tool.Admin("127.0.0.1")));
            // A change of host alone is enough to require an update.
            Assert.True(controller.NeedUpdate(Tool.Admin("localhost")));
            var local = Tool.Admin("127.0.0.1");
            local.IgnoreCreds = true;
            // Switching on IgnoreCreds counts as a mode change.
            Assert.True(controller.NeedUpdate(local));
        }

        [Fact]
        public void CredentialsWrapIPv6AndJoinDomainAndUser()
        {
            // A bare IPv6 address is wrapped in brackets, one already in brackets is kept, and
            // IPv4 is left as it is.
            Assert.Equal("[fe80::1]", new CredentialsInfo { Hostname = "fe80::1" }.Hostname);
            Assert.Equal("[::1]", new CredentialsInfo { Hostname = "[::1]" }.Hostname);
            Assert.Equal("10.0.0.1", new CredentialsInfo { Hostname = "10.0.0.1" }.Hostname);
            Assert.Equal(@"EXAMPLE\Administrator", Tool.Admin("h").FullLogin);
            // With no domain, FullLogin is just the user name.
            Assert.Equal("Administrator", new CredentialsInfo { Username = "Administrator" }.FullLogin);
        }
    }
}
