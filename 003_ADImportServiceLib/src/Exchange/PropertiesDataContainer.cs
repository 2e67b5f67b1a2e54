/*
 * Holds one mailbox property as a name, a value and a type string, where assigning Type reduces a
 * longer definition to the first known type name it contains. ExchangeBase builds these from
 * Get-Member rows and later reads Type to choose how set-mailbox receives the value. Only the type
 * names its switch handles change that conversion; every other type, listed here or not, is sent
 * as a plain string.
 */
namespace ADImportServiceLib.Exchange {
    public class PropertiesDataContainer {
        /// <summary>
        /// Stays null until Type is first assigned.
        /// </summary>
        private string _type;
        /// <summary>
        /// Search order matters, because the first entry found inside a definition wins. For a
        /// definition mentioning both "Microsoft.Exchange.Data.MultiValuedProperty" and
        /// "Microsoft.Exchange.Data.SmtpAddress", the earlier MultiValuedProperty entry is chosen.
        /// Each instance gets its own array, so changing one instance's list does not affect
        /// others.
        /// </summary>
        public string[] Types = {
                                    "System.Boolean",
                                    "Microsoft.Exchange.Data.MultiValuedProperty",
                                    "System.DateTime",
                                    "System.Int32",
                                    "System.String",
                                    "System.Management.Automation.SwitchParameter",
                                    "Microsoft.Exchange.Data.Unlimited",
                                    "System.Management.Automation.PSCredential",
                                    "Microsoft.Exchange.Configuration.Tasks.UserIdParameter",
                                    "Microsoft.Exchange.Configuration.Tasks.MailboxPlanIdParameter",
                                    "Microsoft.Exchange.Configuration.Tasks.MailboxPolicyIdParameter",
                                    "Microsoft.Exchange.Configuration.Tasks.OfflineAddressBookIdParameter",
                                    "Microsoft.Exchange.Data.NetID",
                                    "Microsoft.Exchange.Data.SmtpAddress",
                                    "Microsoft.Exchange.Configuration.Tasks.RemoteAccountPolicyIdParameter",
                                    "Microsoft.Exchange.Data.Directory.Recipient.RemoteRecipientType",
                                    "Microsoft.Exchange.Data.EnhancedTimeSpan",
                                    "Microsoft.Exchange.Data.ByteQuantifiedSize",
                                    "Microsoft.Exchange.Configuration.Tasks.UMDialPlanIdParameter",
                                    "Microsoft.Exchange.Data.Directory.Recipient.TransportModerationNotificationFlags",
                                    "Microsoft.Exchange.Data.Directory.Capability",
                                    "System.DateTime",
                                    "Microsoft.Exchange.Configuration.Tasks.ThrottlingPolicyIdParameter",
                                    "Microsoft.Exchange.Management.RecipientTasks.ConvertibleMailboxSubType",
                                    "Microsoft.Exchange.Data.Directory.CountryInfo",
                                    "Microsoft.Exchange.Data.SmtpAddress",
                                    "Microsoft.Exchange.Configuration.Tasks.MailboxIdParameter",
                                    "Microsoft.Exchange.Configuration.Tasks.AddressBookMailboxPolicyIdParameter",
                                    "Microsoft.Exchange.Configuration.Tasks.DatabaseIdParameter",
                                    "Microsoft.Exchange.Data.SmtpDomain",
                                    "Microsoft.Exchange.Data.Directory.Recipient.ArchiveStatusFlags",
                                    "Microsoft.Exchange.Data.Directory.ADObject",
                                    "System.Guid"
                                };

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// Value will be stored in the underlying property if it is contained in the list <see cref="Types"/>, 
        /// otherwise the string value is directly copied
        /// </summary>
        /// <value>The type.</value>
        public string Type {
            get { return this._type; }
            // The assigned value must not be null, because ToLower on null throws
            // NullReferenceException. Matching is a case-insensitive substring test:
            // "System.Boolean HiddenFromAddressListsEnabled {get;set;}" contains "system.boolean",
            // so Type becomes "System.Boolean".
            set {
                foreach (var t in this.Types) {
                    if (value.ToLower().Contains(t.ToLower())) {
                        // The stored text is the entry from Types with its own casing, not the
                        // matched part of the input.
                        this._type = t;
                        return;
                    }
                }
                // With no entry found, the whole definition is kept unchanged, so ExchangeBase
                // sends that property's value as a plain string.
                this._type = value;
            }
        }
    }
}
