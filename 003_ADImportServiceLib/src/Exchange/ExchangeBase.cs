/*
 * Runs Exchange mailbox cmdlets through an IPsExecutor and turns the results into library types.
 * Derived classes must set PsExecutor, through InitializeExecutor, before any helper here runs,
 * since every helper calls PsExecutor.RunCommand. Mailbox creation runs new-mailbox and then one
 * set-mailbox per extra property, collecting the failed property names into a message instead of
 * throwing. Database and property listing request only chosen result fields and map each PsResult
 * into a MailboxDatabase or PropertiesDataContainer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ADImportServiceLib.Data;
using ADImportServiceLib.Interfaces;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib.Exchange {
    /// <summary>
    /// Exchange management abstraction layer
    /// </summary>
    public abstract class ExchangeBase {
        /// <summary>
        /// Used only to record set-mailbox failures before they are turned into the returned
        /// message.
        /// </summary>
        private readonly Logging _log = new Logging();

        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeBase"/> class.
        /// </summary>
        protected ExchangeBase() { }

        /// <summary>
        /// Requests exactly the three fields that the MailboxDatabase constructor reads. Each
        /// result row becomes one MailboxDatabase, and no rows gives an empty list.
        /// </summary>
        protected List<MailboxDatabase> GetMailboxDatabasesInternal(string snapinName) {
            var databases = new List<MailboxDatabase>();
            var cmd = new PsCommand("Get-MailboxDatabase");
            cmd.ResultPropertiesToLoad.Add("Name");
            cmd.ResultPropertiesToLoad.Add("Server");
            cmd.ResultPropertiesToLoad.Add("StorageGroup");
            // PsExecutor must already be set; if it is null this line throws
            // NullReferenceException.
            var result = this.PsExecutor.RunCommand(cmd);
            databases.AddRange(result.Select(psObject => new MailboxDatabase(psObject)));
            return databases;
        }

        /// <summary>
        /// Gets or sets the domain name.
        /// </summary>
        /// <value>
        /// The domain.
        /// </value>
        public string Domain { get; set; }

        /// <summary>
        /// Gets powershell executor instance
        /// </summary>
        /// <value>The ps executor.</value>
        public IPsExecutor PsExecutor { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether [impersonation required].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [impersonation required]; otherwise, <c>false</c>.
        /// </value>
        public bool ImpersonationRequired { get; protected set; }

        /// <summary>
        /// Creates a new mailbox.
        /// </summary>
        /// <param name="userData">The user data.</param>
        /// <param name="message">The message.</param>
        public abstract void CreateMailbox(UserData userData, out string message);

        /// <summary>
        /// Gets all available properties for mailbox
        /// </summary>
        /// <returns></returns>
        public abstract List<PropertiesDataContainer> EnumerateMailboxProperties();

        /// <summary>
        /// Determines whether this instance is available.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is available; otherwise, <c>false</c>.
        /// </returns>
        public abstract bool IsAvailable();

        /// <summary>
        /// Gets the mailbox databases.
        /// </summary>
        /// <returns></returns>
        public abstract List<MailboxDatabase> GetMailboxDatabases();

        /// <summary>
        /// Initializes executor instance
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public abstract void InitializeExecutor(Dictionary<string, object> parameters);

        protected void PsCreateUserMailbox(UserData userData, string snapinName, out string message) {
            message = string.Empty;
            if (userData != null) {
                // Invariant culture keeps the UPN format independent of the service's locale.
                var upn = string.Format(CultureInfo.InvariantCulture, "{0}@{1}", userData.UserLogonName, Domain);
                var cmd = new PsCommand("new-mailbox");
                cmd.Parameters.Add(new CommandParameter("alias", userData.Alias));
                cmd.Parameters.Add(new CommandParameter("database", userData.DatabaseName));
                cmd.Parameters.Add(new CommandParameter("password", userData.GetSecurePassword()));
                cmd.Parameters.Add(new CommandParameter("Name", userData.AccountName));
                cmd.Parameters.Add(new CommandParameter("SamAccountName", userData.UserLogonName));
                cmd.Parameters.Add(new CommandParameter("UserPrincipalName", upn));
                cmd.Parameters.Add(new CommandParameter("OrganizationalUnit", userData.OrganizationalUnit));
                // Every mailbox created here requires a password change at first logon.
                cmd.Parameters.Add(new CommandParameter("ResetPasswordOnNextLogon", true));

                // Name fields are sent only when non-empty, so the cmdlet's own handling of absent
                // values applies otherwise.
                var fullName = userData.GetFullName();
                if (!string.IsNullOrEmpty(fullName))
                    cmd.Parameters.Add(new CommandParameter("DisplayName", fullName));
                if (!string.IsNullOrEmpty(userData.FirstName))
                    cmd.Parameters.Add(new CommandParameter("FirstName", userData.FirstName));
                if (!string.IsNullOrEmpty(userData.Initials))
                    cmd.Parameters.Add(new CommandParameter("Initials", userData.Initials));
                if (!string.IsNullOrEmpty(userData.LastName))
                    cmd.Parameters.Add(new CommandParameter("LastName", userData.LastName));

                // Nothing here catches an exception from new-mailbox, so it reaches the caller, no
                // extra properties are set, and message stays empty.
                this.PsExecutor.RunCommand(cmd);
                // The UPN serves as the set-mailbox identity, so each property goes to the mailbox
                // created just above.
                this.SetMailboxProperty(upn, userData, out message);
            }
        }

        /// <summary>
        /// Each property with a non-empty value gets its own set-mailbox call, so one bad value
        /// does not block the rest. Null entries and empty values are skipped without being
        /// reported as failures.
        /// </summary>
        private void SetMailboxProperty(string identity, UserData userData, out string message) {
            message = string.Empty;
            var failedProps = new List<string>();
            if (userData.UserProperties != null) {
                foreach (var prop in userData.UserProperties)
                    if (prop != null && !string.IsNullOrEmpty(prop.Value)) {
                        try {
                            var command = new PsCommand("set-mailbox");
                            command.Parameters.Add(new CommandParameter("Identity", identity));
                            bool bVal;
                            // Type is the name that PropertiesDataContainer reduced the definition
                            // to, so these cases match exact type strings.
                            switch (prop.Type) {
                                case "System.Boolean":
                                    // "True" or "false" in any case becomes a bool; any other text
                                    // is passed as the raw string for the cmdlet to accept or
                                    // reject.
                                    command.Parameters.Add(bool.TryParse(prop.Value, out bVal)
                                                               ? new CommandParameter(prop.MappedName, bVal)
                                                               : new CommandParameter(prop.MappedName, prop.Value));
                                    break;
                                case "Microsoft.Exchange.Data.MultiValuedProperty":
                                    // "a, b ,c" becomes ["a", "b", "c"]. Only spaces are trimmed,
                                    // and empty items such as those from "a,,b" are kept.
                                    var arrProp = prop.Value.Split(',').Select(it => it.Trim(' ')).ToArray();
                                    command.Parameters.Add(new CommandParameter(prop.MappedName, arrProp));
                                    break;
                                case "System.DateTime":
                                    DateTime dVal;
                                    // TryParse follows the current culture, so the same date text
                                    // can parse on one machine and fail on another.
                                    if (DateTime.TryParse(prop.Value, out dVal))
                                        command.Parameters.Add(new CommandParameter(prop.MappedName, dVal));
                                    else {
                                        command.Parameters.Add(new CommandParameter(prop.MappedName, prop.Value));
                                        // Throwing here means set-mailbox never runs for this
                                        // property; the catch below records it as failed.
                                        throw new TimeoutException("Error while parse date");
                                    }
                                    break;
                                case "Microsoft.Exchange.Data.EnhancedTimeSpan":
                                    TimeSpan sVal;
                                    // Text like "1.02:00:00" parses as one day and two hours; text
                                    // that does not parse is treated like the date case above.
                                    if (TimeSpan.TryParse(prop.Value, out sVal))
                                        command.Parameters.Add(new CommandParameter(prop.MappedName, sVal));
                                    else {
                                        command.Parameters.Add(new CommandParameter(prop.MappedName, prop.Value));
                                        throw new TimeoutException("Error while parse time span");
                                    }
                                    break;
                                default:
                                    // Other types go over as strings, leaving conversion to the
                                    // cmdlet.
                                    command.Parameters.Add(new CommandParameter(prop.MappedName, prop.Value));
                                    break;
                            }
                            this.PsExecutor.RunCommand(command);
                        } catch (Exception ex) {
                            // Parse failures and cmdlet errors are logged and then recorded by
                            // display name, and the loop moves on to the next property.
                            this._log.Debug("ExchangeBase-SetMailboxProperty", ex);
                            failedProps.Add(prop.Name);
                        }
                    }

                // With failures on "A" and "B", message becomes "The following properties can't be
                // set: A, B"; with no failures it stays empty.
                if (failedProps.Count > 0)
                    message = string.Format("The following properties can't be set: {0}", string.Join(", ", failedProps.ToArray()));
            }
        }

        protected virtual List<PropertiesDataContainer> PsEnumerateMailboxPropertiesInternal() {
            // Both cmdlets go in one command string as a pipeline, so the executor must accept
            // pipeline text and not only a single cmdlet name.
            var cmd = new PsCommand("Get-Mailbox | Get-member");
            cmd.ResultPropertiesToLoad.Add("Name");
            cmd.ResultPropertiesToLoad.Add("MemberType");
            cmd.ResultPropertiesToLoad.Add("Definition");
            var result = this.PsExecutor.RunCommand(cmd);
            // Only rows whose MemberType is exactly "Property" and whose Name and Definition are
            // non-null are kept, which leaves out methods and rows without a definition.
            var sorted = result.Where(r =>
                                       r.Properties.ContainsKey("MemberType") && r.Properties["MemberType"] != null && r.Properties["MemberType"].ToString() == "Property" &&
                                       r.Properties.ContainsKey("Name") && r.Properties["Name"] != null &&
                                       r.Properties["Definition"] != null);
            // Value starts as the property name, and assigning Type reduces the full definition to
            // a known type name.
            return sorted.Select(prop => new PropertiesDataContainer {
                                                                          Name = prop.Properties["Name"].ToString(),
                                                                          Value = prop.Properties["Name"].ToString(),
                                                                          Type = prop.Properties["Definition"].ToString()
                                                                      }).ToList();
        }
    }
}
