using System;
using System.Collections.Generic;
using System.Configuration;
using ADImportServiceLib.Data;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib.Exchange {
    /// <summary>
    /// Exchange 2010 management layer
    /// </summary>
    public class Exchange2010 : ExchangeBase {
        private const string SnapinName = "Microsoft.Exchange.Management.PowerShell.E2010";

        /// <summary>
        /// Creates a new mailbox.
        /// </summary>
        /// <param name="userData">The user data.</param>
        /// <param name="message">The message.</param>
        public override void CreateMailbox(UserData userData, out string message) {
            this.PsCreateUserMailbox(userData, SnapinName, out message);
        }

        /// <summary>
        /// Get all available properties for mailbox
        /// </summary>
        /// <returns></returns>
        public override List<PropertiesDataContainer> EnumerateMailboxProperties() {
            return this.PsEnumerateMailboxPropertiesInternal();
        }

        /// <summary>
        /// Determines whether this instance is available.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is available; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsAvailable() {
            // Same probe as for 2007 but with the E2010 snap-in. It returns false only for the
            // "mshsnapinId" argument error; other argument errors propagate.
            try {
                System.Management.Automation.Runspaces.PSSnapInException pssnapiex;
                var config = System.Management.Automation.Runspaces.RunspaceConfiguration.Create();
                config.AddPSSnapIn(SnapinName, out pssnapiex);
            } catch (System.Management.Automation.PSArgumentException aex) {
                if (aex.ParamName == "mshsnapinId")
                    return false;
                throw;
            }
            return true;
        }

        /// <summary>
        /// Gets the mailbox databases.
        /// </summary>
        /// <returns></returns>
        public override List<MailboxDatabase> GetMailboxDatabases() {
            return this.GetMailboxDatabasesInternal(SnapinName);
        }

        /// <summary>
        /// Initializes executor instance
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public override void InitializeExecutor(Dictionary<string, object> parameters) {
            // Unlike 2007, impersonation defaults to false when "Exc2010Impersonation" is missing
            // or can't be read. Only "true" (any case) turns it on.
            try {
                var impersonation = ConfigurationManager.AppSettings["Exc2010Impersonation"];
                this.ImpersonationRequired = impersonation != null ? impersonation.ToLower() == "true" : false;
            } catch {
                this.ImpersonationRequired = false;
            }

            // With impersonation, the current domain's PDC role owner is passed as the domain
            // controller. The lookup needs a reachable domain.
            if (this.ImpersonationRequired)
                parameters.Add(PsInitParametersNames.DomainControllerName, System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().PdcRoleOwner.Name);
            // The parameters dictionary is changed in place, and Add throws if a key is already
            // there, so pass a fresh dictionary on each call.
            parameters.Add(PsInitParametersNames.SnapinName, SnapinName);
            this.PsExecutor = PsExecutorFactory.CreatePsExecutor(parameters);
        }
    }
}
