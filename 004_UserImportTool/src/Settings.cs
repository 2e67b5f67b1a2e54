using System.Configuration;
using UserImportTool.Properties;

namespace UserImportTool
{
    /// <summary>
    /// The tool's settings, from the appSettings of its config file; LastFileName is kept
    /// across runs in the user's settings.
    /// </summary>
    public static class Settings
    {
        public static bool SoftwareGraphicsOverride
        {
            get { return Read("SoftwareGraphicsOverride", "false") == "true"; }
        }

        public static bool ShowDebugWindowOnError
        {
            get { return Read("ShowDebugWindowOnError", "true") == "true"; }
        }

        public static bool HideScriptErrors
        {
            get { return Read("HideScriptErrors", "true") == "true"; }
        }

        /// <summary>
        /// The service's installation package, beside the tool.
        /// </summary>
        public static string MSIFileName
        {
            get { return Read("MSIFileName", "AdImportServiceSetup.msi"); }
        }

        /// <summary>
        /// Where the package is copied for the host to install it; {0} is the host.
        /// </summary>
        public static string MSIInstallerDeployPath
        {
            get { return Read("MSIInstallerDeployPath", @"\\{0}\ADMIN$\Temp\"); }
        }

        /// <summary>
        /// The name the service host registers (AdImportServiceHost's ServiceName).
        /// </summary>
        public static string ServiceName
        {
            get { return Read("ServiceName", "AdImportService"); }
        }

        public static string RemoteInstallationLogFileName
        {
            get { return Read("RemoteInstallationLogFileName", @"C:\Windows\Temp\AdImportServiceSetup.log"); }
        }

        /// <summary>
        /// The service's address; {0} is the host.
        /// </summary>
        public static string ServiceUrl
        {
            get { return Read("ServiceUrl", "net.tcp://{0}:8523/AdImportService"); }
        }

        public static string LastFileName
        {
            get { return AppSettings.Default.LastFileName; }
            set
            {
                AppSettings.Default.LastFileName = value;
                AppSettings.Default.Save();
            }
        }

        private static string Read(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
