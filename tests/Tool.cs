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
        /// The users of a parsed file as MainWindow builds them after the default mapping: each
        /// column named like a mandatory field or a server property's shown name (its Value).
        /// </summary>
        public static List<UserData> Users(ParsedResult parsed, List<ADImportServiceLib.Exchange.PropertiesDataContainer> properties, bool adOnly, string organizationalUnit, string database)
        {
            var mandatory = adOnly ? MandatoryFieldsHelper.ADMandatoryFields : MandatoryFieldsHelper.ExchangeMandatoryFields;
            var columns = mandatory.Select(m => new UserProperty { Name = m, MappedName = m })
                .Concat(properties.Where(p => !mandatory.Contains(p.Name)).Select(p => new UserProperty { Name = p.Value, MappedName = p.Name, Type = p.Type }))
                .Where(c => parsed[0].Contains(c.Name)).ToList();
            var users = new List<UserData>();
            for (int row = 1; row < parsed.RowsCount; row++)
            {
                var values = columns.Select(c => new UserProperty { Name = c.Name, MappedName = c.MappedName, Type = c.Type, Value = parsed[row, Array.IndexOf(parsed[0], c.Name)] }).ToList();
                users.Add(MandatoryFieldsHelper.ToUserData(values, adOnly, organizationalUnit, database));
            }
            return users;
        }

        public static string Last
        {
            get { return Messages[Messages.Count - 1].Value; }
        }
    }
}
