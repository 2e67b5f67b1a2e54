using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADImportServiceLib.Data;
using UserImportTool;
using UserImportTool.Model;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// The tool's controller as MainWindow gets it (one per process), with the status messages it
    /// reports.
    /// </summary>
    internal static class Tool
    {
        public static readonly List<KeyValuePair<ImportProcessStatus, string>> Messages = new List<KeyValuePair<ImportProcessStatus, string>>();

        /// <summary>
        /// Runs on each message, as the window's thread would while a job runs.
        /// </summary>
        public static Action<string> OnMessage = m => { };

        public static UserImportController Controller(CredentialsInfo credentials)
        {
            var controller = UserImportController.GetController(credentials, (status, message) =>
            {
                lock (Messages)
                    Messages.Add(new KeyValuePair<ImportProcessStatus, string>(status, message));
                OnMessage(message);
            });
            OnMessage = m => { };
            controller.UpdateCredentials(credentials);
            Messages.Clear();
            return controller;
        }

        public static CredentialsInfo Admin(string host)
        {
            return new CredentialsInfo { Hostname = host, Domain = "EXAMPLE", Username = Sample.Admin, Password = Sample.Password };
        }

        /// <summary>
        /// A users file: a header row and the given rows.
        /// </summary>
        public static string UsersFile(string extension, params string[] lines)
        {
            var file = Path.Combine(Path.GetTempPath(), "users-" + Guid.NewGuid().ToString("N") + extension);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// The users of a parsed file as MainWindow builds them after the default mapping: the
        /// mandatory columns fill the account, the others become properties named by the server
        /// property's shown name (its Value) and mapped to its name.
        /// </summary>
        public static List<UserData> Users(ParsedResult parsed, List<ADImportServiceLib.Exchange.PropertiesDataContainer> properties, bool adOnly, string organizationalUnit, string database)
        {
            var users = new List<UserData>();
            for (int row = 1; row < parsed.RowsCount; row++)
            {
                Func<string, string> value = name => parsed[row, Array.IndexOf(parsed[0], name)];
                var user = new UserData { OrganizationalUnit = organizationalUnit, DatabaseName = database, Password = value("Password") };
                if (adOnly)
                {
                    user.AccountName = user.UserLogonName = value("sAMAccountName");
                }
                else
                {
                    user.AccountName = value("Name");
                    user.UserLogonName = value("SamAccountName");
                    user.Alias = value("Alias");
                    user.FirstName = value("FirstName");
                    user.LastName = value("LastName");
                }
                var mandatory = adOnly ? MandatoryFieldsHelper.ADMandatoryFields : MandatoryFieldsHelper.ExchangeMandatoryFields;
                foreach (var property in properties.Where(p => !mandatory.Contains(p.Name) && parsed[0].Contains(p.Value)))
                    user.UserProperties.Add(new UserProperty { Name = property.Value, MappedName = property.Name, Value = value(property.Value), Type = property.Type });
                users.Add(user);
            }
            return users;
        }

        public static string Last
        {
            get { return Messages[Messages.Count - 1].Value; }
        }
    }
}
