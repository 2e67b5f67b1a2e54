/*
 * Gives each test its own data folder by pointing STANDIN_DATA at a new, uniquely named temp path,
 * and loads XML from it. The variable is process-wide, so the assembly attribute runs tests one at
 * a time.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The stand-ins' sample data (see README), fresh for each test.
    /// </summary>
    internal static class Sample
    {
        public const string Domain = "example.local";
        public const string DomainDn = "DC=example,DC=local";
        public const string Users = "CN=Users," + DomainDn;
        public const string Admin = "Administrator";
        public const string Password = "P@ssw0rd1";

        public static string Fresh()
        {
            // The folder is only named here, not created.
            var folder = Path.Combine(Path.GetTempPath(), "standin-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STANDIN_DATA", folder);
            return folder;
        }

        public static XDocument Data(string file)
        {
            return XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DATA"), file));
        }
    }
}
