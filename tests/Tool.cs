using System.Collections.Generic;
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

        public static UserImportController Controller(CredentialsInfo credentials)
        {
            var controller = UserImportController.GetController(credentials, (status, message) =>
            {
                lock (Messages)
                    Messages.Add(new KeyValuePair<ImportProcessStatus, string>(status, message));
            });
            controller.UpdateCredentials(credentials);
            Messages.Clear();
            return controller;
        }

        public static CredentialsInfo Admin(string host)
        {
            return new CredentialsInfo { Hostname = host, Domain = "EXAMPLE", Username = Sample.Admin, Password = Sample.Password };
        }

        public static string Last
        {
            get { return Messages[Messages.Count - 1].Value; }
        }
    }
}
