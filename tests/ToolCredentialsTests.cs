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
    }
}
