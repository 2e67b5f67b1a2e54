/*
 * Checks the rules beneath the service jobs. These are how AdHelper turns property text into typed
 * values, how Exchange type and database names are reduced, and how login info round-trips. They
 * also cover how the PowerShell executor handles pipes and errors, and when log lines reach disk.
 * Logging and Trace settings are process-wide, so the log test switches logging off when it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ADImportServiceLib;
using ADImportServiceLib.ActiveDirectory;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;
using ADImportServiceLib.PsWrapper;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The rules the service's jobs rest on.
    /// </summary>
    public class ServiceLibraryRulesTests
    {
        public ServiceLibraryRulesTests()
        {
            Sample.Fresh();
        }

        [Fact]
        public void TypeConverterConvertsSingleValuesAndFallsBackToText()
        {
            var helper = new AdHelper();

            // With true, a single value is converted by its type. Text that does not parse, like
            // 12x for Int, comes back unchanged, and with no type the text stays a string.
            Assert.Equal(true, helper.TypeConverter(new UserProperty { Type = "Bool", Value = "True" }, true));
            Assert.Equal(42, helper.TypeConverter(new UserProperty { Type = "Int", Value = "42" }, true));
            Assert.Equal(42L, helper.TypeConverter(new UserProperty { Type = "Int64", Value = "42" }, true));
            Assert.Equal(new DateTime(2020, 1, 2), helper.TypeConverter(new UserProperty { Type = "GeneralizedTime", Value = "2020-01-02" }, true));
            Assert.Equal("12x", helper.TypeConverter(new UserProperty { Type = "Int", Value = "12x" }, true));
            Assert.Equal("7", helper.TypeConverter(new UserProperty { Type = null, Value = "7" }, true));
        }

        [Fact]
        public void TypeConverterSplitsMultipleValues()
        {
            var helper = new AdHelper();

            // With false the value is split on commas. With no type, each part that parses as a
            // number becomes a long, so 1,a gives 1L and a.
            Assert.Equal(new object[] { 1L, "a" }, helper.TypeConverter(new UserProperty { Type = null, Value = "1,a" }, false));
            // Each part falls back to text on its own: x stays a string next to true.
            Assert.Equal(new object[] { true, "x" }, helper.TypeConverter(new UserProperty { Type = "Bool", Value = "true,x" }, false));
            // DN values are split on the pipe, because a DN itself contains commas.
            Assert.Equal(new object[] { "CN=a,DC=b", "CN=c,DC=d" }, helper.TypeConverter(new UserProperty { Type = "DN", Value = "CN=a,DC=b|CN=c,DC=d" }, false));
            Assert.Equal(new object[] { "a", "b" }, helper.TypeConverter(new UserProperty { Type = "DirectoryString", Value = "a,b" }, false));
        }

        [Fact]
        public void PropertiesDataContainerTypeTakesTheFirstKnownType()
        {
            // The type is cut from a member definition: the generic suffix and the member text
            // after it are dropped.
            Assert.Equal("Microsoft.Exchange.Data.MultiValuedProperty", new PropertiesDataContainer { Type = "Microsoft.Exchange.Data.MultiValuedProperty`1[[System.String]] Languages {get;set;}" }.Type);
            // Lower-case input is matched and returned in the known casing.
            Assert.Equal("Microsoft.Exchange.Data.EnhancedTimeSpan", new PropertiesDataContainer { Type = "microsoft.exchange.data.enhancedtimespan X {get;set;}" }.Type);
            Assert.Equal("bool", new PropertiesDataContainer { Type = "bool" }.Type);
            Assert.Equal("Microsoft.Exchange.Data.NetID", new PropertiesDataContainer { Type = "Microsoft.Exchange.Data.NetID NetID {get;set;}" }.Type);
        }

        [Fact]
        public void MailboxDatabaseDropsTheServerItsStorageGroupNames()
        {
            var result = new PsResult();
            result.Properties["Name"] = "DB1";
            result.Properties["Server"] = "EX01";
            result.Properties["StorageGroup"] = @"EX01\SG1";
            var database = new MailboxDatabase(result);

            // The server is cleared because the storage group already begins with it, so the full
            // name EX01\SG1\DB1 carries it only once.
            Assert.Equal(string.Empty, database.Server);
            Assert.Equal(@"EX01\SG1\DB1", database.GetFullName());
            Assert.Equal(@"EX01\SG1\", new MailboxDatabase { Server = "EX01", StorageGroup = "SG1" }.GetFullName());
            result.Properties.Remove("Server");
            Assert.Equal(@"EX01\SG1\DB1", new MailboxDatabase(result).GetFullName());
        }

        [Fact]
        public void LoginInfoSurvivesSerialization()
        {
            var copy = ExchangeServerLoginInfo.FromSerializedString(new ExchangeServerLoginInfo { Domain = "CORP", Login = "admin", Password = "p" }.GetSerialized());

            Assert.Equal(@"CORP\admin", copy.FullLogin);
            Assert.Equal("p", copy.Password);
            // Text that is not a serialized login throws FormatException.
            Assert.Throws<FormatException>(() => ExchangeServerLoginInfo.FromSerializedString("not base64!"));
        }

        [Fact]
        public void LocalPsExecutorGivesDomainControllerOnlyToTheFirstStageOfAPipe()
        {
            using (var executor = new LocalPsExecutor())
            {
                executor.Initialize(new Dictionary<string, object> { { "SnapinName", "Microsoft.Exchange.Management.PowerShell.E2010" }, { "DomainControllerName", "dc.example.local" } });
                var command = new PsCommand("Get-Mailbox | Get-Member");

                var members = executor.RunCommand(command).ToList();

                Assert.Contains(members, m => (string)m.Properties["Name"] == "Office");
                Assert.Empty(command.ResultPropertiesToLoad);
            }
        }

        [Fact]
        public void LocalPsExecutorThrowsPipelineErrorsAndRecovers()
        {
            using (var executor = new LocalPsExecutor())
            {
                // Initialising without SnapinName is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => executor.Initialize(new Dictionary<string, object>()));
                executor.Initialize(new Dictionary<string, object> { { "SnapinName", "Microsoft.Exchange.Management.PowerShell.E2010" } });
                var failing = new PsCommand("Set-Mailbox");
                failing.Parameters.Add(new CommandParameter("Identity", "nobody"));

                // A pipeline error becomes InvalidDataException carrying the error text, which
                // names the identity.
                var error = Assert.Throws<InvalidDataException>(() => executor.RunCommand(failing));
                Assert.Contains("nobody", error.Message);
                // The executor keeps working after an error, and both databases are still listed.
                Assert.Equal(2, executor.RunCommand(new PsCommand("Get-MailboxDatabase")).Count());
                Assert.ThrowsAny<Exception>(() => executor.RunCommand(new PsCommand("Get-Nothing")));
                Assert.Equal(2, executor.RunCommand(new PsCommand("Get-MailboxDatabase")).Count());
            }
        }

        [Fact]
        public void LogLinesReachTheFileOnlyOnFlush()
        {
            var name = "test-" + Guid.NewGuid().ToString("N") + ".log";
            // With AutoFlush off, lines stay buffered until Logging.Flush, which the first empty
            // check relies on.
            Trace.AutoFlush = false;
            Logging.SetLogFileName(name);
            Logging.SetTraceLevel(TraceLevel.Info);
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The log lands in a subfolder of the common application data folder, so every direct
            // subfolder is searched for the file name.
            Func<string[]> find = () => Directory.GetDirectories(dataFolder).Select(d => Path.Combine(d, name)).Where(File.Exists).ToArray();
            try
            {
                new Logging().Info("Test", "hello {0}", 1);
                // Debug is below the Info level set above, so this line is never written.
                new Logging().Debug("Test", "hidden");
                Assert.Empty(find());

                Logging.Flush();

                var text = File.ReadAllText(Assert.Single(find()));
                // A line is the level, two spaces, the source and the formatted text, ending in
                // CRLF.
                Assert.Contains("INFO  Test hello 1\r\n", text);
                Assert.DoesNotContain("hidden", text);

                new Logging().Info("Test", "before the next file");
                Logging.SetLogFileName("next-" + name);
                // Switching to another file name writes the pending line to the old file without
                // an explicit Flush.
                Assert.Contains("before the next file", File.ReadAllText(Assert.Single(find())));
            }
            finally
            {
                // Switched off so later tests in the process do not write to the log.
                Logging.SetTraceLevel(TraceLevel.Off);
            }
        }
    }
}
