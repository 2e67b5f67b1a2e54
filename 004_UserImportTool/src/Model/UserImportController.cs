/*
 * Drives a user import as one shared controller that holds the credentials, a progress callback
 * and a cancel flag. The credentials are optionally tested first. ImportUsersPreload then parses
 * the input file and collects the default organizational unit, the available properties and the
 * mailbox databases, installing or reaching a remote service when needed. ImportUsers creates the
 * chosen users afterwards. Results and failures reach the caller mostly as status messages through
 * the callback rather than as exceptions. IgnoreCreds selects the local Exchange wrapper;
 * otherwise mailbox work goes through a cached WCF client whose version is read when the client is
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ADImportServiceLib;
using ADImportServiceLib.ActiveDirectory;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;
using ADImportServiceLib.PsWrapper;
using Exceptions;
using UserImportTool.AdImportService;
using UserImportTool.ServiceInstaller;

namespace UserImportTool.Model
{
    /// <summary>
    /// The main controller of the application
    /// </summary>
    public class UserImportController
    {
        /// <summary>
        /// Private, so instances come only from GetController.
        /// </summary>
        private UserImportController(CredentialsInfo credentials, Action<ImportProcessStatus, string> callback)
        {
            Credentilas = credentials;
            _processCallback = callback;
        }

        /// <summary>
        /// Endpoint configuration name handed to every new AdImportServiceClient in
        /// GetServiceClient.
        /// </summary>
        private const string EndpointConfigName = "netTcpBindingEndpoint";

        /// <summary>
        /// Set by a successful TestCredentialsInternal and reset by UpdateCredentials when the
        /// credentials change. Preload and import skip the test while it is true.
        /// </summary>
        private bool _credentialsTested;
        /// <summary>
        /// Backing value for Cancel; it is read and written only under _lock.
        /// </summary>
        private bool _cancelPending;

        /// <summary>
        /// The single instance shared by GetController and GetExistingController.
        /// </summary>
        private static UserImportController _userImportController;

        /// <summary>
        /// Receives every status message. UpdateProcess checks it for null, but several methods
        /// call it directly.
        /// </summary>
        private Action<ImportProcessStatus, string> _processCallback;
        /// <summary>
        /// AdImportService client instance.
        /// </summary>
        private AdImportServiceClient _serviceClient;

        /// <summary>
        /// Filled by GetServiceClient from the service's reported version.
        /// </summary>
        private Version _version;

        public Version Version
        {
            get
            {
                return _version ?? new Version("1.0.0.0");
            }

            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// User input.
        /// </summary>
        public CredentialsInfo Credentilas
        {
            get;
            set;
        }

        public static UserImportController GetController(CredentialsInfo credentials,
            Action<ImportProcessStatus,string> callback )
        {
            // The first call creates the instance. Later calls return that same instance and
            // ignore both arguments, so new credentials must go through UpdateCredentials.
            return _userImportController ?? ( _userImportController = new UserImportController(credentials,callback));
        }

        public static UserImportController GetExistingController()
        {
            // Null until GetController has been called once.
            return _userImportController;
        }

        private object _lock = new object();

        // Thread safe member
        public bool Cancel
        {
            get
            {
                // Cancellation is cooperative: the long-running methods poll this flag between
                // steps and between users, and a step already in progress runs to its end.
                lock (_lock)
                {
                    return _cancelPending;
                }
            }
            set
            {
                lock (_lock)
                {
                    _cancelPending = value;
                }
            }
        }

        /// <summary>
        /// Updates the process.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="message">The message.</param>
        private void UpdateProcess(ImportProcessStatus status, string message)
        {
            if (_processCallback != null)
                _processCallback(status, message);
        }

        /// <summary>
        /// Update user credentilas.
        /// </summary>
        /// <param name="credentials">User input credentials.</param>
        public void UpdateCredentials(CredentialsInfo credentials)
        {
            // Cancel is cleared here, so a run that follows a cancelled one starts clean.
            _processCallback(ImportProcessStatus.Running, "Applying credentilas");
            Cancel = false;
            // Null credentials keep the stored ones. Identical credentials also keep
            // _credentialsTested, so a passed test is not repeated.
            if (credentials != null && NeedUpdate(credentials))
            {
                _credentialsTested = false;
                Credentilas = credentials;
                Logger.Log.Debug(string.Format("Credentilas updated: {0}", Credentilas.FullLogin));
            }
        }

        /// <summary>
        /// Determines whether input credentilas are differs from saved ones.
        /// </summary>
        /// <param name="credentials">User input.</param>
        /// <returns><c>true</c> if we need update credentilas partiall or fully;otherwise, <c>false</c>.</returns>
        public bool NeedUpdate(CredentialsInfo credentials)
        {
            // The argument must not be null. With no stored credentials the result is true without
            // comparing anything; otherwise any difference in host, login, password or IgnoreCreds
            // gives true.
            return Credentilas == null
                   || Credentilas.Hostname != credentials.Hostname
                   || Credentilas.FullLogin != credentials.FullLogin
                   || Credentilas.Password != credentials.Password
                   || Credentilas.IgnoreCreds != credentials.IgnoreCreds;
        }


        /// <summary>
        /// Test the credentials. Check the valid IP.
        /// If only Active Directory is used, check that the domain controller is reachable.
        /// </summary>
        /// <returns><c>true</c> if all test successfully passed; otherwise, <c>false</c>.</returns>
        public bool TestCredentials(bool isADOnly)
        {
            try
            {
                // Any exception from the checks becomes a false result plus a warning. A
                // ThreadAbortException is reported as a cancelled test instead of a failure.
                return TestCredentialsInternal(isADOnly);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Test credentials failed", ex);
                if (ex is System.Threading.ThreadAbortException)
                    UpdateProcess(ImportProcessStatus.Warning, "Credentials test cancelled");
                else
                    UpdateProcess(ImportProcessStatus.Warning, string.Format("Credentials Test Failed. {0}", ex.Message));
            }
            return false;
        }

        private bool TestCredentialsInternal(bool isADOnly)
        {
            Logger.Log.Debug(string.Format("Testing credentials: {0} {1}", Credentilas.Domain, Credentilas.Username));
            UpdateProcess(ImportProcessStatus.Running, "Testing credentials");
            //IP check.
            string message;
            // A nonempty message means the host failed the IP check. That message ends the test
            // with a warning.
            IPHelper.CheckValidIP(Credentilas.Hostname, out message);
            if (!string.IsNullOrEmpty(message))
            {
                UpdateProcess(ImportProcessStatus.Warning, string.Format("Credentials Test Failed. {0}", message));
                Logger.Log.Error(string.Format("IP is not responding:{0}", message));
                // Evaluates to false here, since the message is nonempty.
                return string.IsNullOrEmpty(message);
            }

            if (isADOnly)
            {
                System.DirectoryServices.AccountManagement.PrincipalContext context = null;
                try
                {
                    // For AD-only imports, creating a domain context with the given credentials
                    // must succeed. The context is only created and disposed, and any exception is
                    // reported as a missing domain controller.
                    context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, Credentilas.Hostname, Credentilas.Username, Credentilas.Password);
                }
                catch (Exception)
                {
                    message = "There no such domain controller";
                    UpdateProcess(ImportProcessStatus.Warning, string.Format("Credentials Test Failed. {0}", message));
                    Logger.Log.Error(string.Format("IP is not responding:{0}", message));
                    return string.IsNullOrEmpty(message);
                }
                finally
                {
                    if (context != null)
                        context.Dispose();
                }
            }

            // Constructing and disposing the impersonator is the last check. If it throws, the
            // exception leaves this method and is handled by the caller's catch block.
            using (new AdImpersonator(Credentilas.Domain, Credentilas.Username, Credentilas.Password))
            {
            }
            UpdateProcess(ImportProcessStatus.Ok, "Credentials test passed");
            _credentialsTested = true;
            // Returns true here, because the message was empty after the IP check and no later
            // step sets it.
            return string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// Open file, parse it and check not empty.
        /// Install service on the local or remote machine
        /// get version and various data from AD or Mailbox service.
        /// </summary>
        /// <param name="filename">Selected input file.</param>
        /// <param name="dbs">Out default databases.</param>
        /// <param name="organizationalUnit">Out default organizational unit.</param>
        /// <param name="createADOnly">If <c>true</c> create only AD users otherwise create AD+Mailbox user.</param>
        /// <param name="fileResult">Parsing result</param>
        /// <returns></returns>
        public List<PropertiesDataContainer> ImportUsersPreload(string filename, bool createADOnly,
            Action<CredentialsInfo> updateCredentilasSettings, out MailboxDatabase[] dbs, out string organizationalUnit,
            out ParsedResult fileResult)
        {
            // Steps run in a fixed order: credentials test, file check and parse, credentials
            // callback, default organizational unit, then either AD properties or service setup
            // with databases and mailbox properties. Cancel is checked between steps. Every early
            // exit returns null, and most of them report a warning first.
            Logger.Log.Debug("Preload user import");

            // The out values are reset first, so any early return leaves them empty or null.
            organizationalUnit = string.Empty;
            dbs = null;
            fileResult = null;

            try
            {
                // With IgnoreCreds, or after an earlier passed test, the credentials are not
                // tested again.
                if (!Credentilas.IgnoreCreds && !_credentialsTested)
                {
                    // check credentials from begin.
                    if (!TestCredentialsInternal(createADOnly))
                    {
                        return null;
                    }
                }

                var parser = new DataParser();
                
                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return null;
                }

                _processCallback(ImportProcessStatus.Running, "Parsing users file");
                Logger.Log.Debug(string.Format("Parsing file: {0}", filename));
                if (parser.CheckFile(filename))
                {
                    // The file name is stored once CheckFile accepts the file, before parsing, so
                    // it is kept even when parsing then fails.
                    Settings.LastFileName = filename;
                    try
                    {
                        fileResult = parser.ParseData(filename);
                        if (fileResult.RowsCount == 0)
                        {
                            // An empty file returns null with only a log entry and no status
                            // message through the callback.
                            Logger.Log.Debug("File is empty");
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error(string.Format("Can not parse file: {0}", filename), ex);
                        // If Cancel was set when parsing failed, the failure is reported as a
                        // cancellation instead of a parse error.
                        if (Cancel)
                        {
                            UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                            return null;
                        }
                        _processCallback(ImportProcessStatus.Warning, string.Format("Can not parse file. {0}", ex.Message));
                        return null;
                    }
                    
                }
                else
                {
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    var msg =
                        "To use *.xls or *.xlsx please install Microsoft Office or use *.csv as input file.";
    
                    Logger.Log.Debug(msg);
                    _processCallback(ImportProcessStatus.Warning, msg);
                    return null;
                }
                var allProps = new List<PropertiesDataContainer>();
                // IgnoreCreds selects the local Exchange wrapper and skips the service
                // installation; without it, mailbox work goes through the remote service.
                var isMailboxOperation = Credentilas.IgnoreCreds;
                // Decides whether the AD queries run under the current identity or under
                // impersonation with the stored credentials.
                var isIPAddressLocal = Credentilas.Hostname.IsLocalIP();
                // Runs only after a successful parse; the delegate must not be null.
                updateCredentilasSettings(Credentilas);
                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return null;
                }
                var defaultOuMessage = "Getting Default organization unit";
                Logger.Log.Debug(defaultOuMessage);
                _processCallback(ImportProcessStatus.Running, defaultOuMessage);
                // Fetched on both paths. A failure there yields an empty string instead of
                // stopping the preload.
                organizationalUnit = GetDefaultOrganizationalUnit();

                // The AD-only path returns here, so dbs stays null for it.
                if (createADOnly)
                {
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    var adGettingMessage = "Getting Active Directory user properties";
                    Logger.Log.Debug(adGettingMessage);
                    _processCallback(ImportProcessStatus.Running, adGettingMessage);

                    var helper = new AdHelper();
                    // A failure inside GetAllAdProperties gives an empty list, which this path
                    // still returns with an Ok status.
                    allProps = GetAllAdProperties(helper, isIPAddressLocal);

                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    var successAdMessage = "Active Directory properties populated";
                    Logger.Log.Debug(successAdMessage);
                    _processCallback(ImportProcessStatus.Ok, successAdMessage);
                    return allProps;
                }
                if (!isMailboxOperation)
                {

                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    using (new AdImpersonator(Credentilas.Domain, Credentilas.Username, Credentilas.Password))
                    {
                        string installMessage;
                        // The install runs under impersonation. When InstallService returns false,
                        // the service may already be running, so it is probed with Ping and
                        // GetVersion. Only a failed probe ends the preload.
                        if (!MSIInstaller.InstallService(Settings.MSIFileName, Credentilas, Settings.MSIInstallerDeployPath,
                            Settings.ServiceName, Settings.RemoteInstallationLogFileName, 
                            _processCallback, out installMessage))
                        {
                            try
                            {
                                var serviceClient = GetServiceClient();
                                serviceClient.Ping();
                                serviceClient.GetVersion();
                            }
                            catch (Exception ex)
                            {
                                if (Cancel)
                                {
                                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                                }
                                else
                                {
                                    // The installer's own message is preferred. The generic text
                                    // is used only when that message is empty.
                                    var message = string.IsNullOrEmpty(installMessage) ? "Service is unavailable" : installMessage;
                                    Logger.Log.Error("Service is unavailable", ex);
                                    _processCallback(ImportProcessStatus.Warning, message);
                                }
                                
                                return null;
                            }
                        }
                        else
                        {
                            // A successful install that still produced a message is reported as a
                            // warning, and the preload continues.
                            if (!string.IsNullOrEmpty(installMessage))
                            {
                                Logger.Log.Error(installMessage);
                                _processCallback(ImportProcessStatus.Warning, installMessage);
                            }
                        }
                    }
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    var dbdefmessage = "Getting Exchange Default databases";
                    Logger.Log.Debug(dbdefmessage);
                    _processCallback(ImportProcessStatus.Running, dbdefmessage);
                    dbs = GetDefaultDatabase();
                    // GetAllMailboxProperties returns true only on cancellation. A load failure
                    // returns false with an empty list, so the preload goes on and returns that
                    // list after a warning.
                    if (GetAllMailboxProperties(isMailboxOperation, out allProps)) return null;
                }
                else
                {
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                        return null;
                    }
                    var dbdefmessage = "Getting Exchange Default databases";
                    Logger.Log.Debug(dbdefmessage);
                    _processCallback(ImportProcessStatus.Running, dbdefmessage);
                    dbs = GetDefaultDatabase();
                    if (GetAllMailboxProperties(isMailboxOperation, out allProps)) return null;
                }

                return allProps;
            }
            catch (Exception ex)
            {
                // Any exception not caught earlier ends up here. With Cancel set it is reported as
                // a cancellation; otherwise its message becomes a warning.
                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return null;
                }
                UpdateProcess(ImportProcessStatus.Warning, ex.Message);
                Logger.Log.Error(ex.ToString());
            }
            return null;
        }


        /// <summary>
        /// Gets the all mailbox properties.
        /// </summary>
        /// <param name="isLocal">The is local.</param>
        /// <returns></returns>
        private bool GetAllMailboxProperties(bool isLocal, out List<PropertiesDataContainer> allProps)
        {
            // allProps is assigned first, so it is valid on every exit. A true result means the
            // work was cancelled. After an exception the list stays empty and the result is false.
            allProps = new List<PropertiesDataContainer>();
            try
            {
                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return true;
                }
                var mailboxGettingMessage = "Getting Mailbox user properties";
                Logger.Log.Debug(mailboxGettingMessage);
                _processCallback(ImportProcessStatus.Running, mailboxGettingMessage);

                if (!isLocal)
                {
                    // A false flag uses the cached service client; a true flag builds a local
                    // Exchange wrapper from GetSettings, with Domain set before enumerating.
                    var serviceClient = GetServiceClient();
                    allProps = serviceClient.EnumerateMailboxProperties().ToList();
                }
                else
                {
                    var settings = GetSettings();
                    var wrapper = ExchangeFactory.GetExchangeInstance(settings);
                    wrapper.Domain = Credentilas.Domain;
                    allProps = wrapper.EnumerateMailboxProperties();
                }

                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return true;
                }
                var successExMessage = "Exchange Mailbox properties populated";
                Logger.Log.Debug(successExMessage);
                _processCallback(ImportProcessStatus.Ok, successExMessage);

            }
            catch (Exception ex)
            {
                Logger.Log.Error("Can not load Mailbox properties", ex);
                UpdateProcess(ImportProcessStatus.Warning, "Could not load Mailbox properties");
            }
            return false;
        }

        /// <summary>
        /// Gets all Active Directory properties. This can be done locally or remotelly.
        /// If Ip is local get it locally otherwise remotelly.
        /// </summary>
        /// <param name="helper">The helper.</param>
        /// <param name="isIPAddressLocal"></param>
        /// <returns></returns>
        private List<PropertiesDataContainer> GetAllAdProperties(AdHelper helper, bool isIPAddressLocal)
        {
            Logger.Log.Debug("Getting Active Directory Properties");
            // A remote host is queried under impersonation with explicit host and login. A local
            // one uses the current identity. An exception leaves the empty list from here, while
            // the helper's own result, even null, is returned as it stands.
            var allProps = new List<PropertiesDataContainer>();
            try
            {
                if (!isIPAddressLocal)
                {
                    using (new AdImpersonator(Credentilas.Domain,Credentilas.Username,Credentilas.Password))
                    {
                        allProps = helper.EnumerateADproperties(Credentilas.Hostname, Credentilas.FullLogin, Credentilas.Password);
                    }
                }
                else
                {
                    allProps = helper.EnumerateADproperties();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Can not get Active Directory properties",ex);
            }
            if (allProps != null && allProps.Count > 0)
            {
                // for logs.
                foreach (var prop in allProps)
                {
                    Logger.Log.Debug(string.Format("Property: {0}",prop.Name));
                }
            }
            return allProps;
        }

        /// <summary>
        /// Retrives service client from the service client factory.
        /// If it was null or falted than creates new instance.
        /// Sets the credentilas from the credentilas file and gets
        /// current service version (If dont supports than version will be 1.0.0.0)
        /// </summary>
        /// <returns></returns>
        public AdImportServiceClient GetServiceClient()
        {
            // The cached client is reused unless it is missing, faulted, closing or closed. A
            // reused client keeps the host and credentials it was created with, even if
            // Credentilas has changed since.
            if (_serviceClient == null || _serviceClient.State == CommunicationState.Faulted
                    || _serviceClient.State == CommunicationState.Closing
                    || _serviceClient.State == CommunicationState.Closed)
            {
                // A faulted client is aborted before it is replaced, releasing its connection.
                if (_serviceClient != null && _serviceClient.State == CommunicationState.Faulted)
                {
                    _serviceClient.Abort();
                }
                // The host name fills the {0} placeholder of the configured service URL.
                _serviceClient = new AdImportServiceClient(EndpointConfigName, string.Format(Settings.ServiceUrl, Credentilas.Hostname));
                _serviceClient.Initialize();
                var loginInfo = new ExchangeServerLoginInfo { Domain = Credentilas.Domain, Login = Credentilas.Username, Password = Credentilas.Password };

                // The login details are sent once, in serialized form, right after initialization,
                // before any other service call on this client.
                _serviceClient.SetCredentials(loginInfo.GetSerialized());
                try
                {
                    Version = new Version(_serviceClient.GetVersion());
                }
                catch (Exception ex)
                {
                    Version = new Version("1.0.0.0");
                    Logger.Log.Error(ex);
                }
            }
            return _serviceClient;
        }

        /// <summary>
        /// Import users from file or import AD only users. This function
        /// do a test service connection. CAlls create operation and reports
        /// the users that were not created.
        /// </summary>
        /// <param name="createADOnly">If <c>true</c> create AD only user, otherwise create AD+Mailbox user.</param>
        /// <param name="users">Checked users to the import</param>
        public void ImportUsers(bool createADOnly, List<UserData> users)
        {
            // Reports its outcome only through the callback and does not return a result. Cancel
            // is not reset here, so it must be cleared by UpdateCredentials before a new run.
            var isMailboxOperation = Credentilas.IgnoreCreds;
            var isIPAddressLocal = Credentilas.Hostname.IsLocalIP();

            var notcreatedUsers = new List<string>();


            try
            {

                if (!Credentilas.IgnoreCreds && !_credentialsTested)
                {
                    if (!TestCredentialsInternal(createADOnly))
                    {
                        return;
                    }
                }

                if (createADOnly)
                {
                    var adcreatemessage = "Creating Active Directory users";
                    Logger.Log.Debug(adcreatemessage);
                    _processCallback(ImportProcessStatus.Running, adcreatemessage);

                    var notCreatedAdProperties = string.Empty;
                    var adMessages = new System.Text.StringBuilder();

                    foreach (var user in users)
                    {
                        Logger.Log.Debug(string.Format("Creating User {0}", user.ToString()));
                        
                        // Checked before each user, so the user being created when Cancel is set
                        // is still finished.
                        if (Cancel)
                        {
                            break;
                        }

                        try
                        {
                            var helper = new AdHelper();
                            if (isIPAddressLocal)
                            {
                                // A local host creates the account under the current identity. A
                                // remote host creates it under impersonation with explicit
                                // credentials. The out text lists properties that could not be
                                // set.
                                helper.CreateAdAccount(user, out notCreatedAdProperties);
                            }
                            else
                            {

                                using (new AdImpersonator(Credentilas.Domain, Credentilas.Username, Credentilas.Password))
                                {
                                    helper.CreateAdAccount(user, Credentilas.Hostname, Credentilas.Username,
                                        Credentilas.Password, out notCreatedAdProperties);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Line breaks are removed so that each entry stays on one line in the
                            // joined message, for example "user1[Access is denied.]".
                            notcreatedUsers.Add(string.Format("{0}[{1}]", user.AccountName, ex.Message.Replace("\n", "").Replace("\r", "")));
                            Logger.Log.Error(string.Format("Failed to create user:{0}[{1}]", user.AccountName, ex.ToString()));
                        }
                        if (!string.IsNullOrEmpty(notCreatedAdProperties))
                        {
                            adMessages.Append(" " + notCreatedAdProperties);
                        }
                        
                    }
                    // Only one summary is sent, in this order of precedence: cancellation, then
                    // users that failed, then full success, then unset properties. With one failed
                    // user and two partly set users, for example, only the failed user is
                    // reported.
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    }
                    else if (notcreatedUsers.Count > 0)
                    {
                        var message = string.Format("Could not create the following users: {0}", string.Join(", ", notcreatedUsers.ToArray()));
                        Logger.Log.Debug(message);
                        _processCallback(ImportProcessStatus.Warning, message);
                    }
                    else if (adMessages.Length == 0)
                    {
                        var message = "Active Directory users succesfully created";
                        Logger.Log.Debug(message);
                        _processCallback(ImportProcessStatus.Ok, message);
                    }
                    else
                    {
                        var notcompleteMessage = string.Format("Failed to set the following properties: {0}", adMessages.ToString());
                        Logger.Log.Error(notcompleteMessage);
                        _processCallback(ImportProcessStatus.Warning, notcompleteMessage);
                    }
                }
                else
                {
                    var mailboxMessages = string.Empty;
                    var notCreatedMessages = new System.Text.StringBuilder();

                    var mailmessage = "Creating Exchange mailboxes";
                    Logger.Log.Debug(mailmessage);
                    _processCallback(ImportProcessStatus.Running, mailmessage);

                    // Exactly one of these two is used inside the loop. It is chosen once by
                    // IgnoreCreds and created before the first user.
                    AdImportServiceClient serviceClient = null;
                    ExchangeBase wrapper = null;
                    if (!isMailboxOperation)
                    {
                        serviceClient = GetServiceClient();
                    }
                    else
                    {
                        var settings = GetSettings();
                        wrapper = ExchangeFactory.GetExchangeInstance(settings);
                        wrapper.Domain = Credentilas.Domain;
                    }
                    foreach (var user in users)
                    {
                        if (Cancel)
                        {
                            break;
                        }
                        try
                        {
                            if (!isMailboxOperation)
                                mailboxMessages = serviceClient.CreateMailbox(user);
                            else
                            {
                                // Both paths fill mailboxMessages with text about properties that
                                // could not be set for this user.
                                wrapper.CreateMailbox(user, out mailboxMessages);
                            }
                        }
                        catch (Exception ex)
                        {

                            // The service client is refreshed after any failure so that a faulted
                            // channel does not fail every remaining user.
                            if (!isMailboxOperation)
                            {
                                serviceClient = GetServiceClient();
                            }
                            notcreatedUsers.Add(string.Format("{0}[{1}]", user.AccountName, ex.Message.Replace("\n", "").Replace("\r", "")));
                            Logger.Log.Error(string.Format("Failed to create user:{0}[{1}]", user.AccountName, ex.ToString()));
                        }
                        if (!string.IsNullOrEmpty(mailboxMessages))
                        {
                            notCreatedMessages.Append(" " + mailboxMessages);
                        }
                    }

                    // Uses the same order of precedence as the AD summary above.
                    if (Cancel)
                    {
                        UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    }
                    else if (notcreatedUsers.Count > 0)
                    {
                        var message = string.Format("Could not create the following users: {0}", string.Join(", ", notcreatedUsers.ToArray()));

                        Logger.Log.Debug(message);
                        _processCallback(ImportProcessStatus.Warning, message);
                    }
                    else if (notCreatedMessages.Length == 0)
                    {
                        var message = "Exchange Mailboxes succesfully created";
                        Logger.Log.Debug(message);
                        _processCallback(ImportProcessStatus.Ok, message);
                    }
                    else
                    {
                        var notCreated = string.Format("Failed to set the following properties: {0}", notCreatedMessages.ToString());
                        Logger.Log.Debug(notCreated);
                        _processCallback(ImportProcessStatus.Warning, notCreated);
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached when setup fails before the loop or when an exception escapes the
                // per-user handling.
                if (Cancel)
                {
                    UpdateProcess(ImportProcessStatus.Warning, "Cancelled");
                    return;
                }
                UpdateProcess(ImportProcessStatus.Warning, ex.Message);
                Logger.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Check Ip location.
        /// Gets default organization unit from service or localy depends of te location and user choise.
        /// </summary>
        /// <returns>Default Organization Unit</returns>
        public string GetDefaultOrganizationalUnit()
        {
            Logger.Log.Debug("Getting default Organizational Unit.");
            // IgnoreCreds also counts as local here, so the organizational unit is read under the
            // current identity.
            var isIPAddressLocal = Credentilas.Hostname.IsLocalIP() || Credentilas.IgnoreCreds;
            var result = string.Empty;
            try
            {
                var helper = new AdHelper();
                if (isIPAddressLocal)
                {
                    result = helper.GetDefaultOrganizationalUnit();
                }
                else
                {
                    using (
                        new AdImpersonator(Credentilas.Domain, Credentilas.Username,
                            Credentilas.Password))
                    {
                        result = helper.GetDefaultOrganizationalUnit(Credentilas.Hostname, Credentilas.Username, Credentilas.Password);
                    }
                    // Only the remote path logs the result that was found.
                    Logger.Log.Debug(string.Format("Default Organizational Unit: {0}", result));
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Can't get default organization unit.",ex);
                
            }

            // Empty when the lookup failed.
            return result;
        }

        public MailboxDatabase[] GetDefaultDatabase()
        {
            
            Logger.Log.Debug("Getting Default databases");
            // IgnoreCreds selects the local Exchange wrapper; otherwise the databases come from
            // the service client. A failure is logged and returns null, or whatever was assigned
            // before the exception.
            var isLocal = Credentilas.IgnoreCreds;
            MailboxDatabase[] dbs=null;
            try
            {
                if (!isLocal)
                {
                    AdImportServiceClient client = GetServiceClient();
                    dbs = client.GetMailboxDatabases();
                }
                else
                {
                    var settings = GetSettings();
                    ExchangeBase wrapper = ExchangeFactory.GetExchangeInstance(settings);
                    wrapper.Domain = Credentilas.Domain;
                    dbs = wrapper.GetMailboxDatabases().ToArray();
                }

                if (dbs != null && dbs.Length > 0)
                {
                    foreach (var db in dbs)
                    {
                        Logger.Log.Debug(string.Format("Default database: {0}",db.GetFullName()));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Can't get default databases.", ex);

            }
            return dbs;
        }


        private Dictionary<string, object> GetSettings()
        {
            // A new dictionary on each call, holding only the executor type that selects
            // LocalPsExecutor for ExchangeFactory.
            var values = new Dictionary<string, object>
            {
                {PsInitParametersNames.ExecutorType, typeof (LocalPsExecutor).FullName}
            };
            return values;
        }

    }
}
