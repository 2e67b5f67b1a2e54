/*
 * Checks the account clean-up code against the directory in this process. Accounts are gathered
 * from several controllers into one shared collection and reported through a callback.
 * Large-integer ADSI values become longs, and the chosen columns are written to CSV. The export
 * test switches the thread culture and restores it before its last, culture-neutral check.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ADRemoval;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The clean-up pieces: account search across controllers, ADSI values and the CSV export.
    /// </summary>
    public class ADRemovalTests
    {
        /// <summary>
        /// Runs before every test, because xUnit builds a new instance for each one, so each test
        /// gets its own data folder.
        /// </summary>
        public ADRemovalTests()
        {
            Sample.Fresh();
        }

        private static DirectoryEntry Root(string host)
        {
            return new DirectoryEntry("LDAP://" + host, @"EXAMPLE\Administrator", Sample.Password);
        }

        /// <summary>
        /// Each host gets its own root entry. Every root is searched into the same collected list,
        /// so an account seen on a second controller meets the copy from the first. Only items
        /// passed to the callback are returned. Duplicate hosts would make ToDictionary throw.
        /// </summary>
        private static List<AdObject> Find(AdObject search, params string[] hosts)
        {
            var servers = hosts.ToDictionary(h => h, Root);
            var notified = new List<AdObject>();
            var collected = new List<AdObject>();
            foreach (var root in servers.Values)
                search.GetItemsWithNotification(root, servers, collected, (item, isLast, controllers) => notified.Add(item), new object());
            return notified;
        }

        [Fact]
        public void AccountsFoundOnBothControllersAreReportedOnceWithTheNewestLogon()
        {
            var users = Find(new AdUser(), "127.0.0.1", "localhost");
            // The host order is reversed here, so the merge must give one result whichever
            // controller is searched first.
            var computers = Find(new AdComputer(), "localhost", "127.0.0.1");

            var admin = Assert.Single(users);
            Assert.Equal("Administrator", admin.DisplayName);
            Assert.Equal(DateTime.FromFileTime(133900000000000000), admin.LastLogon);
            Assert.Equal("LDAP://localhost/CN=Administrator," + Sample.Users, admin.DirectoryEntryPath);
            var computer = Assert.Single(computers);
            Assert.Equal("ws01.example.local", computer.DisplayName);
            Assert.Equal(DateTime.FromFileTime(133850000000000000), computer.LastLogon);
        }

        [Fact]
        public void AnUnreachableControllerRaisesServerNotOperational()
        {
            // The first host is reachable, yet the COMException from the second still reaches the
            // caller.
            var error = Assert.Throws<COMException>(() => Find(new AdUser(), "localhost", "unreachable.invalid"));

            Assert.Equal(-2147016646, error.ErrorCode);
        }

        [Fact]
        public void LargeIntegersCombineBothHalvesAndOtherValuesAreRefused()
        {
            // lastLogonTimestamp comes back as a COM large-integer object, which is the input the
            // converter takes; a boxed long is refused.
            var value = new DirectoryEntry("LDAP://CN=WS01,CN=Computers," + Sample.DomainDn).Properties["lastLogonTimestamp"].Value;

            Assert.Equal(133850000000000000L, AdObjectConvertor.GetADSIComObjectValue(value));
            Assert.Equal("Object is not a COM Object.", Assert.Throws<ArgumentException>(() => AdObjectConvertor.GetADSIComObjectValue(5L)).Message);
        }

        private static List<AdObject> Items()
        {
            return new List<AdObject>
            {
                new AdUser { DisplayName = "Ann", LastLogon = new DateTime(2025, 1, 2, 3, 4, 0) },
                new AdComputer { DisplayName = "PC1" }
            };
        }

        [Fact]
        public void ExportWritesHeadersAndTheChosenColumnsInTheListSeparator()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // With de-DE the list separator is a semicolon and dates are day.month.year. So 2
                // January 2025 03:04 is written as 02.01.2025 03:04, and PC1, with no logon, as
                // Never.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                string message;

                Assert.True(ExportHelper.ExportToCSV(file, ExportColumnsTypes.Name | ExportColumnsTypes.Logon, Items(), out message));

                var lines = File.ReadAllLines(file);
                Assert.Equal("# AD Removal Tool", lines[0]);
                Assert.Equal("# " + DateTime.Now.ToString("d", CultureInfo.CurrentCulture), lines[1]);
                Assert.Equal(new[] { "\"Name\";\"Last Logon\"", "\"Ann\";\"02.01.2025 03:04\"", "\"PC1\";\"Never\"" }, lines.Skip(2));
            }
            finally
            {
                // Restored before the path export so the culture does not carry into it or into
                // later tests; a single column needs no separator.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            string pathMessage;
            Assert.True(ExportHelper.ExportToCSV(file, ExportColumnsTypes.Path, Items(), out pathMessage));
            // Neither item has a directory path, so each row is an empty quoted field, and the
            // file holds only this export.
            Assert.Equal(new[] { "\"Directory Entry Path\"", "\"\"", "\"\"" }, File.ReadAllLines(file).Skip(2));
        }

        [Fact]
        public void ExportPutsABareNameInDocumentsAndReportsAnUnwritablePath()
        {
            var name = "export-" + Guid.NewGuid().ToString("N");
            string message;

            // A name with no folder or extension is written to the Personal folder with .csv
            // added.
            Assert.True(ExportHelper.ExportToCSV(name, ExportColumnsTypes.Name, Items(), out message));
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name + ".csv");
            Assert.True(File.Exists(file));
            File.Delete(file);

            // An unwritable path returns false instead of throwing, and the path appears in the
            // message.
            Assert.False(ExportHelper.ExportToCSV("/nonexistent-folder/x.csv", ExportColumnsTypes.Name, Items(), out message));
            Assert.Contains("nonexistent-folder", message);
        }
    }
}
