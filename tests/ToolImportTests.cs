/*
 * Runs the tool's controller end to end against sample data. Each test builds a controller through
 * the Tool helpers and writes a users file. It then calls ImportUsersPreload to parse the file and
 * read either directory properties or mailbox databases and properties, and passes the parsed rows
 * to ImportUsers. The boolean given to both calls picks the directory-only path (true) or the
 * mailbox path (false). Results are checked through Tool.Last, the latest status message, and
 * through the sample data files the import writes. xUnit builds a new instance for each test, so
 * the constructor resets the sample data before every test.
 */
using System.DirectoryServices;
using System.IO;
using System.Linq;
using ADImportServiceLib.Data;
using UserImportTool;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// Load, preload and import as MainWindow runs them, without the service.
    /// </summary>
    public class ToolImportTests
    {
        public ToolImportTests()
        {
            Sample.Fresh();
        }

        [Fact]
        public void DirectoryOnlyPreloadParsesTheFileAndReadsTheDirectory()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));
            // A header row plus one user row, so the parsed result is expected to hold two rows
            // with the header kept as row 0.
            var file = Tool.UsersFile(".csv", "sAMAccountName,Password,Title", "alice,Secret#1,Engineer");
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;

            // The empty lambda ignores progress callbacks, and the out values carry the databases,
            // target OU and parsed file on to the import step.
            var properties = controller.ImportUsersPreload(file, true, c => { }, out databases, out ou, out parsed);

            Assert.Equal(new[] { "sAMAccountName", "Password", "Title" }, parsed[0]);
            Assert.Equal(2, parsed.RowsCount);
            // With no OU chosen, the expected target is the Users container under the sample
            // domain's DN.
            Assert.Equal("CN=Users," + Sample.DomainDn, ou);
            // The entry for the directory attribute title carries the matching file header Title
            // as its value.
            Assert.Contains(properties, p => p.Name == "title" && p.Value == "Title");
            Assert.Equal(file, Settings.LastFileName);
            Assert.Equal("Active Directory properties populated", Tool.Last);

            // An empty file and an .xls file both make preload return null rather than throw; for
            // the .xls file the last message tells the user to switch to .csv.
            Assert.Null(controller.ImportUsersPreload(Tool.UsersFile(".csv"), true, c => { }, out databases, out ou, out parsed));
            Assert.Null(controller.ImportUsersPreload(Tool.UsersFile(".xls", "x"), true, c => { }, out databases, out ou, out parsed));
            Assert.Equal("To use *.xls or *.xlsx please install Microsoft Office or use *.csv as input file.", Tool.Last);
        }

        [Fact]
        public void LocalExchangePreloadReadsDatabasesAndMailboxProperties()
        {
            // IgnoreCreds selects local credentials, and the test expects preload to fill in
            // Domain on this same object.
            var local = new UserImportTool.Model.CredentialsInfo { IgnoreCreds = true };
            var controller = Tool.Controller(local);
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;

            var properties = controller.ImportUsersPreload(Tool.UsersFile(".csv", "Name,Alias", "carl,carl"), false, c => { }, out databases, out ou, out parsed);

            Assert.Equal("example.local", local.Domain);
            // GetFullName gives the bare name for the first database and a server, storage group
            // and name path for the second.
            Assert.Equal(new[] { "Mailbox Database 01", @"EX01\Second Storage Group\Mailbox Database 02" }, databases.Select(d => d.GetFullName()));
            Assert.Contains(properties, p => p.Name == "Office" && p.Type == "System.String");
            Assert.Equal("Exchange Mailbox properties populated", Tool.Last);
        }

        [Fact]
        public void DirectoryImportCreatesTheAccountsAndNamesWhatFailed()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));
            // Alice's Account-Expires of 0 is expected to be accepted while bob's "never" is not,
            // yet both accounts are still created.
            var file = Tool.UsersFile(".csv", "sAMAccountName,Password,Title,Account-Expires", "alice,Secret#1,Engineer,0", "bob,Secret#1,Manager,never");
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;
            var properties = controller.ImportUsersPreload(file, true, c => { }, out databases, out ou, out parsed);

            // The database name is null because the directory-only path creates no mailboxes.
            controller.ImportUsers(true, Tool.Users(parsed, properties, true, ou, null));

            // On the directory path the failure message names both the user and the property that
            // could not be set.
            Assert.Equal("Failed to set the following properties:  User:bob Properties:Account-Expires", Tool.Last);
            Assert.Equal("Engineer", new DirectoryEntry("LDAP://CN=alice," + ou).Properties["title"].Value);
            Assert.Equal("Manager", new DirectoryEntry("LDAP://CN=bob," + ou).Properties["title"].Value);
        }

        [Fact]
        public void LocalMailboxImportCreatesMailboxesAndNamesWhatFailed()
        {
            var controller = Tool.Controller(new UserImportTool.Model.CredentialsInfo { IgnoreCreds = true });
            // Dana's retention value is not a date, so only that property is expected to fail
            // while her mailbox is still created.
            var file = Tool.UsersFile(".csv", "Name,Alias,SamAccountName,Password,FirstName,LastName,Office,StartDateForRetentionHold",
                "Carl Smith,carl,carl,Secret#1,Carl,Smith,North,2025-01-01", "Dana Jones,dana,dana,Secret#1,Dana,Jones,South,not a date");
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;
            var properties = controller.ImportUsersPreload(file, false, c => { }, out databases, out ou, out parsed);

            controller.ImportUsers(false, Tool.Users(parsed, properties, false, ou, databases[0].GetFullName()));

            // On the mailbox path failed properties are reported by name only, with no user named.
            Assert.Equal("Failed to set the following properties:  The following properties can't be set: StartDateForRetentionHold", Tool.Last);
            // Each mailbox element in exchange.xml becomes a dictionary from its value children's
            // name attribute to their text.
            var mailboxes = Sample.Data("exchange.xml").Root.Elements("mailbox").Select(m => m.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value)).ToList();
            Assert.Contains(mailboxes, m => m["UserPrincipalName"] == "carl@example.local" && m["Office"] == "North");
            Assert.Contains(mailboxes, m => m["UserPrincipalName"] == "dana@example.local" && m["DisplayName"] == "Dana Jones");

            // In a second round every user starts with a database that does not exist, and then
            // Fay is moved to a real one, so only Eli should fail.
            var more = Tool.Users(new DataParser().ParseData(Tool.UsersFile(".csv", "Name,Alias,SamAccountName,Password", "Eli Park,eli,eli,Secret#1", "Fay Lin,fay,fay,Secret#1")), properties, false, ou, "No Such Database");
            more[1].DatabaseName = databases[0].GetFullName();
            // A service client left by an earlier job is dropped: the local import must not need one.
            try
            {
                // Any exception from getting or aborting the client is ignored, so this step works
                // whether or not a client can be made.
                controller.GetServiceClient().Abort();
            }
            catch (System.Exception)
            {
            }
            controller.ImportUsers(false, more);

            // Only the start of the message is checked: the failed user's name followed by an
            // opening bracket.
            Assert.StartsWith("Could not create the following users: Eli Park[", Tool.Last);
            Assert.Contains(Sample.Data("exchange.xml").Root.Elements("mailbox"), m => m.Elements("value").Any(v => (string)v.Attribute("name") == "Alias" && v.Value == "fay"));
        }

        [Fact]
        public void CancelDuringPreloadEndsWithCancelled()
        {
            var controller = Tool.Controller(Tool.Admin("127.0.0.1"));
            // Cancel is set from the message callback as soon as parsing is announced, so preload
            // is stopped partway, returns null and ends with "Cancelled".
            Tool.OnMessage = m => { if (m == "Parsing users file") controller.Cancel = true; };
            MailboxDatabase[] databases;
            string ou;
            ParsedResult parsed;

            Assert.Null(controller.ImportUsersPreload(Tool.UsersFile(".csv", "sAMAccountName", "x"), true, c => { }, out databases, out ou, out parsed));
            Assert.Equal("Cancelled", Tool.Last);
        }
    }
}
