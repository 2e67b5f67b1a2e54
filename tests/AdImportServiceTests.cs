/*
 * Drives each job of the import service through one AdImportService per test, set up as the host
 * sets it up. The results are checked in the directory and in the XML files of the data folder.
 * Account creation is checked for flags, typed values, group membership, a refused password and a
 * property that fails midway. Mailbox jobs are checked for database lookup, reduced property types
 * and the list of properties that could not be set.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ADImportServiceLib;
using ADImportServiceLib.ActiveDirectory;
using ADImportServiceLib.Data;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The service's jobs, through AdImportService as the host creates it.
    /// </summary>
    public class AdImportServiceTests
    {
        private readonly AdImportService _service = new AdImportService();

        public AdImportServiceTests()
        {
            // The data folder is switched before Initialize, so the service is set up while the
            // variable already points at this test's folder.
            Sample.Fresh();
            _service.Initialize();
        }

        private static UserData Mailbox(string name, string database)
        {
            // FirstName is always Ann and LastName is the account name, so the display name for
            // ann is Ann ann.
            return new UserData { AccountName = name, UserLogonName = name, Alias = name, Password = "Secret#1", DatabaseName = database, OrganizationalUnit = Sample.Users, FirstName = "Ann", LastName = name };
        }

        [Fact]
        public void SetCredentialsGivesTheDomainToMailboxes()
        {
            _service.SetCredentials(new ExchangeServerLoginInfo { Domain = "EXAMPLE", Login = Sample.Admin, Password = Sample.Password }.GetSerialized());

            // An empty string means success; a failure instead names the properties, as in the
            // mailbox property test below.
            Assert.Equal(string.Empty, _service.CreateMailbox(Mailbox("ann", "Mailbox Database 01")));

            var mailbox = Sample.Data("exchange.xml").Root.Elements("mailbox").Last();
            Assert.Equal("ann@example.local", mailbox.Elements("value").Single(v => (string)v.Attribute("name") == "UserPrincipalName").Value);
            Assert.Equal("Ann ann", mailbox.Elements("value").Single(v => (string)v.Attribute("name") == "DisplayName").Value);
        }

        [Fact]
        public void EnumerateADPropertiesListsUserAttributesAndRefusesBadPassword()
        {
            var properties = _service.EnumerateADProperties("127.0.0.1", "EXAMPLE\\" + Sample.Admin, Sample.Password);

            // Value holds the attribute's shown name and Type holds its syntax, so title reads
            // Title and DirectoryString.
            var title = properties.Single(p => p.Name == "title");
            Assert.Equal("Title", title.Value);
            Assert.Equal("DirectoryString", title.Type);
            Assert.Equal("Int64", properties.Single(p => p.Name == "accountExpires").Type);

            // A bare login with a wrong password is reported as an invalid domain controller, not
            // as a logon failure.
            var error = Assert.Throws<ArgumentException>(() => _service.EnumerateADProperties("127.0.0.1", Sample.Admin, "wrong"));
            Assert.Equal("Current host is not valid Domain Controller", error.Message);
        }

        [Fact]
        public void CreateAdAccountCreatesAnEnabledUserWithItsProperties()
        {
            _service.EnumerateADProperties("localhost", Sample.Admin, Sample.Password);
            var user = new UserData { AccountName = "jdoe", Password = "Secret#1", OrganizationalUnit = "OU=Staff," + Sample.DomainDn };
            // The three password settings map to their own names rather than to attributes. They
            // show up only as account control bits, pwdLastSet and the access entries checked
            // below.
            user.UserProperties.Add(new UserProperty { Name = "ChangePasswordOnNextLogon", MappedName = "ChangePasswordOnNextLogon", Value = "false" });
            user.UserProperties.Add(new UserProperty { Name = "PasswordNeverExpires", MappedName = "PasswordNeverExpires", Value = "true" });
            user.UserProperties.Add(new UserProperty { Name = "CannotChangePassword", MappedName = "CannotChangePassword", Value = "true" });
            user.UserProperties.Add(new UserProperty { Name = "Title", MappedName = "title", Value = "Engineer" });
            // Int64 turns the text into a number; long.MaxValue is stored as a large integer and
            // read back through ADRemovalLargeInteger.
            user.UserProperties.Add(new UserProperty { Name = "Account-Expires", MappedName = "accountExpires", Value = "9223372036854775807", Type = "Int64" });
            // Group names are comma separated. Each group under CN=Users must then list the new DN
            // as a member.
            user.UserProperties.Add(new UserProperty { Name = "Is-Member-Of-DL", MappedName = "memberof", Value = "Domain Users, Engineers" });

            _service.CreateAdAccount(user);

            var entry = new DirectoryEntry("LDAP://CN=jdoe,OU=Staff," + Sample.DomainDn);
            Assert.Equal("jdoe", entry.Properties["samAccountName"].Value);
            // The expected flags add up to 0x10220 and leave out 0x2, so the account is enabled.
            Assert.Equal(0x200 | 0x20 | 0x10000, (int)entry.Properties["userAccountControl"].Value);
            Assert.Equal("Engineer", entry.Properties["title"].Value);
            Assert.Equal(long.MaxValue, ADRemovalLargeInteger(entry.Properties["accountExpires"].Value));
            // A nonzero pwdLastSet matches ChangePasswordOnNextLogon being false.
            Assert.NotEqual(0L, ADRemovalLargeInteger(entry.Properties["pwdLastSet"].Value));

            var data = Sample.Data("directory.xml").Root.Elements("entry").ToList();
            var stored = data.Single(e => (string)e.Attribute("dn") == "CN=jdoe,OU=Staff," + Sample.DomainDn);
            Assert.Equal("Secret#1", (string)stored.Attribute("password"));
            // The stored entry keeps the password and two Deny access entries.
            Assert.Equal(new[] { "Deny", "Deny" }, stored.Elements("ace").Select(a => (string)a.Attribute("type")));
            foreach (var group in new[] { "Domain Users", "Engineers" })
                Assert.Contains(data.Single(e => (string)e.Attribute("dn") == "CN=" + group + "," + Sample.Users).Elements("attr"),
                    a => (string)a.Attribute("name") == "member" && a.Value == "CN=jdoe,OU=Staff," + Sample.DomainDn);
        }

        [Fact]
        public void CreateAdAccountDisablesAUserWhosePasswordIsRefused()
        {
            // An empty password makes creation throw, but the entry is left in place with the 0x2
            // account control bit set.
            var user = new UserData { AccountName = "nopass", Password = string.Empty, OrganizationalUnit = Sample.Users };

            Assert.Throws<COMException>(() => _service.CreateAdAccount(user));

            var entry = new DirectoryEntry("LDAP://CN=nopass," + Sample.Users);
            Assert.Equal(0x2, (int)entry.Properties["userAccountControl"].Value & 0x2);
        }

        [Fact]
        public void CreateAdAccountGoesOnAfterAPropertyFails()
        {
            // AdHelper is used directly to get the failure message from its out parameter.
            var helper = new AdHelper();
            helper.EnumerateADproperties("localhost", Sample.Admin, Sample.Password);
            var user = new UserData { AccountName = "kim", Password = "Secret#1", OrganizationalUnit = Sample.Users };
            // many is not a number, so this property fails while the title and group after it are
            // still applied.
            user.UserProperties.Add(new UserProperty { Name = "Logon-Count", MappedName = "logonCount", Value = "many", Type = "Int" });
            user.UserProperties.Add(new UserProperty { Name = "Title", MappedName = "title", Value = "Engineer" });
            user.UserProperties.Add(new UserProperty { Name = "Is-Member-Of-DL", MappedName = "memberof", Value = "Domain Users" });
            string message;

            helper.CreateAdAccount(user, out message);

            // The message names the user and the shown Name of each failed property, not its
            // attribute name.
            Assert.Equal("User:kim Properties:Logon-Count", message);
            Assert.Equal("Engineer", new DirectoryEntry("LDAP://CN=kim," + Sample.Users).Properties["title"].Value);
            // Carrying on after the failure still leaves exactly one entry for kim.
            Assert.Single(Sample.Data("directory.xml").Root.Elements("entry"), e => ((string)e.Attribute("dn")).StartsWith("CN=kim,"));
        }

        private static long ADRemovalLargeInteger(object value)
        {
            var large = (ActiveDs.IADsLargeInteger)value;
            // LowPart is cast to uint so that a negative low half is not sign-extended over the
            // high half. HighPart 0x7FFFFFFF with LowPart -1 gives 0x7FFFFFFFFFFFFFFF, which is
            // long.MaxValue.
            return ((long)large.HighPart << 32) | (uint)large.LowPart;
        }

        [Fact]
        public void GetMailboxDatabasesFollowsTheServerRule()
        {
            var databases = _service.GetMailboxDatabases();

            // The second database is addressed through its server and storage group; the first has
            // no server.
            Assert.Equal(new[] { "Mailbox Database 01", @"EX01\Second Storage Group\Mailbox Database 02" }, databases.Select(d => d.GetFullName()));
            Assert.Equal(string.Empty, databases[0].Server);
            Assert.Equal("EX01", databases[1].Server);
        }

        [Fact]
        public void EnumerateMailboxPropertiesReducesTypes()
        {
            var properties = _service.EnumerateMailboxProperties();

            // Types are reduced to plain type names, with the generic arguments of
            // MultiValuedProperty dropped. Members that are not properties, such as Clone, are
            // left out.
            Assert.Equal("System.Boolean", properties.Single(p => p.Name == "HiddenFromAddressListsEnabled").Type);
            Assert.Equal("Microsoft.Exchange.Data.MultiValuedProperty", properties.Single(p => p.Name == "Languages").Type);
            Assert.Equal("System.DateTime", properties.Single(p => p.Name == "StartDateForRetentionHold").Type);
            Assert.DoesNotContain(properties, p => p.Name == "Clone");
        }

        [Fact]
        public void CreateMailboxSetsPropertiesAndNamesThoseThatFail()
        {
            // The database is named by storage group and database without the server, and it is
            // still found.
            var user = Mailbox("bob", @"Second Storage Group\Mailbox Database 02");
            user.UserProperties.Add(new UserProperty { Name = "Office", MappedName = "Office", Value = "North", Type = "System.String" });
            user.UserProperties.Add(new UserProperty { Name = "Hold start", MappedName = "StartDateForRetentionHold", Value = "not a date", Type = "System.DateTime" });
            user.UserProperties.Add(new UserProperty { Name = "Hidden", MappedName = "HiddenFromAddressListsEnabled", Value = "True", Type = "System.Boolean" });

            // The unparseable date fails and is listed by its shown Name; the string and boolean
            // properties are still set.
            Assert.Equal("The following properties can't be set: Hold start", _service.CreateMailbox(user));

            var values = Sample.Data("exchange.xml").Root.Elements("mailbox").Last().Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            Assert.Equal("bob", values["Alias"]);
            Assert.Equal("North", values["Office"]);
            Assert.Equal("True", values["HiddenFromAddressListsEnabled"]);
            // An unknown database throws InvalidDataException instead of returning a message.
            Assert.Throws<InvalidDataException>(() => _service.CreateMailbox(Mailbox("carl", "No Such Database")));
        }

        [Fact]
        public void PingAndVersion()
        {
            Assert.True(_service.Ping());
            Assert.Equal(typeof(AdImportService).Assembly.GetName().Version.ToString(), _service.GetVersion());
        }
    }
}
