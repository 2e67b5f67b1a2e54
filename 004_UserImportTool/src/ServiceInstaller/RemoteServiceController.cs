/*
 * Connects through WMI to root\cimv2 on a remote host with the given credentials and looks up a
 * Win32_Service by name. The matching object is kept only under extra conditions set in Refresh,
 * and IsServiceInstalled, GetServiceState and StartService all act on that kept object. Refresh
 * can be called again to re-query. Dispose releases the kept object.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using UserImportTool.Model;

namespace UserImportTool.ServiceInstaller
{
    public class RemoteServiceController : IDisposable
    {
        public RemoteServiceController(String host, String login, String password, String serviceName)
        {
            Refresh(host, login, password, serviceName);
        }

        public void Refresh(string host, string login, string password, string serviceName)
        {
            Logger.Log.Debug("Connecting to WMI");
            // What an earlier call found is dropped, so a removed or changed service is not kept.
            Dispose();
            _managementObject = null;
            // This builds a path of the form \\host\root\cimv2.
            ManagementScope scope = new ManagementScope(@"\\" + host + @"\root\cimv2");
            scope.Options = new ConnectionOptions { Username = login, Password = password, Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true };
            // Connect throws when the host cannot be reached or the login is refused. Because the
            // constructor calls Refresh, that exception comes out of the constructor.
            scope.Connect();
            // The name is escaped so a quote or backslash in it cannot end the WQL string early.
            ObjectQuery query = new SelectQuery("select * from Win32_Service where name = '" + EscapeWql(serviceName) + "'");
            Logger.Log.Debug("Checking service");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                ManagementObjectCollection result = searcher.Get();
                if (result.Count > 0)
                {
                    var importController = UserImportController.GetExistingController();
                    // The service is treated as installed only if it exists and
                    // UserImportController.GetExistingController() returns a controller with a
                    // non-null GetServiceClient(). That controller's Version must also match this
                    // assembly's major and minor numbers. Otherwise the object stays null.
                    if (importController != null && importController.GetServiceClient() != null &&
                        importController.Version.Minor == Assembly.GetExecutingAssembly().GetName().Version.Minor &&
                        importController.Version.Major == Assembly.GetExecutingAssembly().GetName().Version.Major)
                    _managementObject = result.Cast<ManagementObject>().First();
                }
            }
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. Example: O'Brien becomes O\'Brien.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private ManagementObject _managementObject;

        public Boolean IsServiceInstalled
        {
            get { return _managementObject != null; }
        }

        public ServiceState GetServiceState()
        {
            ServiceState ret = ServiceState.Undefined;
            if (_managementObject != null)
            {
                try
                {
                    // This reads the State value held by the object from the last Refresh. A
                    // missing value throws, which is logged, and the result stays Undefined.
                    string stateString = _managementObject.Properties["State"].Value.ToString().Trim();
                    switch (stateString)
                    {
                        case ("Running"):
                            ret = ServiceState.Running;
                            break;
                        case ("Stopped"):
                            ret = ServiceState.Stopped;
                            break;
                        case ("Paused"):
                            ret = ServiceState.Paused;
                            break;
                        case ("Start Pending"):
                            ret = ServiceState.StartPending;
                            break;
                        case ("Stop Pending"):
                            ret = ServiceState.StopPending;
                            break;
                        case ("Continue Pending"):
                            ret = ServiceState.ContinuePending;
                            break;
                        case ("Pause Pending"):
                            ret = ServiceState.PausePending;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }
            }
            return ret;
        }

        public ReturnValue StartService()
        {
            Logger.Log.Debug("Starting service");
            ReturnValue ret = ReturnValue.Undefined;
            if (_managementObject != null)
            {
                ManagementBaseObject outParams = _managementObject.InvokeMethod("StartService", null, null);

                // The method's numeric return code is parsed into the ReturnValue member with the
                // same value. Example: "0" maps to whichever member has value 0.
                ret = (ReturnValue)Enum.Parse(typeof(ReturnValue), outParams["ReturnValue"].ToString());
            }
            Logger.Log.Debug("Service started");
            return ret;
        }

        public void Dispose()
        {
            // The object is disposed but not cleared here. Refresh clears the reference itself
            // after calling Dispose.
            if (_managementObject != null)
                _managementObject.Dispose();
        }

    }
}
