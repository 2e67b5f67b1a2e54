/*
 * Makes sure a named Windows service is installed and running on a remote host. A
 * RemoteServiceController, opened with the host's credentials, reports whether the service exists.
 * When the service is missing and the package file is present locally, Install copies the package
 * to the host's deploy folder and runs Win32_Product.Install over WMI. The controller is then
 * refreshed, and the service must be found. The service is started unless it already runs, each
 * stage is reported through the callback, and any exception is logged and returned as the message
 * alongside false.
 */
using System;
using System.IO;
using System.Management;
using Exceptions;
using UserImportTool.Model;

namespace UserImportTool.ServiceInstaller
{
    /// <summary>
    /// Gets the import service running on the Exchange host through WMI.
    /// </summary>
    public static class MSIInstaller
    {
        /// <summary>
        /// Checks the service on the host and starts it when stopped. When it is missing and the
        /// package exists, copies the package to the deploy folder ({0} is the host), installs it
        /// through Win32_Product and starts the service. True when the service runs; otherwise
        /// the message says why.
        /// </summary>
        public static bool InstallService(string msiFileName, CredentialsInfo credentials, string deployPath, string serviceName,
            string logFileName, Action<ImportProcessStatus, string> callback, out string message)
        {
            message = string.Empty;
            try
            {
                callback(ImportProcessStatus.Running, "Checking the service on " + credentials.Hostname);
                using (var controller = new RemoteServiceController(credentials.Hostname, credentials.FullLogin, credentials.Password, serviceName))
                {
                    if (!controller.IsServiceInstalled)
                    {
                        // A missing local package ends the call here with false and a message but
                        // no exception, so nothing is logged and the callback never receives Ok.
                        if (!File.Exists(msiFileName))
                        {
                            message = string.Format("The service {0} is not installed on {1}.", serviceName, credentials.Hostname);
                            return false;
                        }
                        callback(ImportProcessStatus.Running, "Installing the service on " + credentials.Hostname);
                        // deployPath is a format string: with \\{0}\ADMIN$\Temp\ and host ex01,
                        // the package goes to \\ex01\ADMIN$\Temp\.
                        Install(msiFileName, credentials, string.Format(deployPath, credentials.Hostname), logFileName);
                        // The refresh comes only after Install returns, so the second check can
                        // see the newly installed service. A service that is still absent is
                        // thrown as a failure and handled by the catch below.
                        controller.Refresh(credentials.Hostname, credentials.FullLogin, credentials.Password, serviceName);
                        if (!controller.IsServiceInstalled)
                        {
                            throw new InstallationException(string.Format("The service {0} was not found after the installation.", serviceName));
                        }
                    }

                    if (controller.GetServiceState() != ServiceState.Running)
                    {
                        callback(ImportProcessStatus.Running, "Starting the service");
                        var result = controller.StartService();
                        // Both codes leave the service running, so either counts as success. Any
                        // other code is written into the message by its ReturnValue name.
                        if (result != ReturnValue.Success && result != ReturnValue.ServiceAlreadyRunning)
                        {
                            throw new InstallationException(string.Format("The service {0} could not be started: {1}.", serviceName, result));
                        }
                    }
                }
                callback(ImportProcessStatus.Ok, "The service is running");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Service installation failed", ex);
                message = ex.Message;
            }
            return false;
        }

        private static void Install(string msiFileName, CredentialsInfo credentials, string deployFolder, string logFileName)
        {
            Directory.CreateDirectory(deployFolder);
            var package = Path.Combine(deployFolder, Path.GetFileName(msiFileName));
            // The copy keeps the package's file name and overwrites an older copy. This share path
            // is what the host's installer is told to read.
            File.Copy(msiFileName, package, true);

            var scope = new ManagementScope(@"\\" + credentials.Hostname + @"\root\cimv2");
            scope.Options = new ConnectionOptions { Username = credentials.FullLogin, Password = credentials.Password, Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true };
            scope.Connect();
            using (var product = new ManagementClass(scope, new ManagementPath("Win32_Product"), null))
            {
                var parameters = product.GetMethodParameters("Install");
                parameters["PackageLocation"] = package;
                parameters["Options"] = string.Empty;
                parameters["AllUsers"] = true;
                // ReturnValue is the out parameter of Win32_Product.Install. 0 is success, and any
                // other code becomes an InstallationException that names the log file, a file this
                // method does not itself pass to the installer.
                var code = Convert.ToUInt32(product.InvokeMethod("Install", parameters, null)["ReturnValue"]);
                if (code != 0)
                {
                    throw new InstallationException(string.Format("The installation of {0} failed with code {1}; see {2} on the host.", package, code, logFileName));
                }
            }
        }
    }
}
