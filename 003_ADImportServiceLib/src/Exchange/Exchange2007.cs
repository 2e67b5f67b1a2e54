/*
 * Checks for and connects to Exchange 2007 management through its PowerShell snap-in, handing
 * mailbox work to the shared cmdlet logic in ExchangeBase. IsAvailable probes whether the snap-in
 * can be loaded, and InitializeExecutor must run before the other members, because it creates the
 * PsExecutor they all use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using ADImportServiceLib.Data;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib.Exchange {
    /// <summary>
    /// Exchange 2007 management layer
    /// </summary>
    public class Exchange2007 : ExchangeBase {
        private const string SnapinName = "Microsoft.Exchange.Management.PowerShell.Admin";

        public override void CreateMailbox(UserData userData, out string message) {
            this.PsCreateUserMailbox(userData, SnapinName, out message);
        }

        public override List<PropertiesDataContainer> EnumerateMailboxProperties() {
            return this.PsEnumerateMailboxPropertiesInternal();
        }

        public override bool IsAvailable() {
            try {
                // Snap-in warnings written to pssnapiex are ignored; only a thrown exception
                // counts as unavailability.
                System.Management.Automation.Runspaces.PSSnapInException pssnapiex;
                var config = System.Management.Automation.Runspaces.RunspaceConfiguration.Create();
                config.AddPSSnapIn(SnapinName, out pssnapiex);
            } catch (System.Management.Automation.PSArgumentException aex) {
                // An argument error naming "mshsnapinId" is read as the snap-in not being
                // registered. Any other exception is rethrown to the caller.
                if (aex.ParamName == "mshsnapinId")
                    return false;
                throw;
            }
            return true;
        }

        public override List<MailboxDatabase> GetMailboxDatabases() {
            return this.GetMailboxDatabasesInternal(SnapinName);
        }

        public override void InitializeExecutor(Dictionary<string, object> parameters) {
            try {
                // Impersonation defaults to on: a missing setting or a failed config read both
                // give true, and only the text "true" in any letter case gives true when the
                // setting is present.
                var impersonation = ConfigurationManager.AppSettings["Exc2007Impersonation"];
                if (impersonation != null)
                    this.ImpersonationRequired = impersonation.ToLower() == "true";
                else
                    this.ImpersonationRequired = true;
            } catch {
                this.ImpersonationRequired = true;
            }

            // The caller's dictionary is changed in place. Dictionary.Add throws on a key that is
            // already there, so passing the same dictionary twice fails.
            if (this.ImpersonationRequired) 
                parameters.Add(PsInitParametersNames.DomainControllerName, System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().PdcRoleOwner.Name);
            parameters.Add(PsInitParametersNames.SnapinName, SnapinName);
            this.PsExecutor = PsExecutorFactory.CreatePsExecutor(parameters);
        }
    }
}
