// Stand-in for the Exchange management cmdlets: Get-MailboxDatabase, New-Mailbox, Set-Mailbox,
// Get-Mailbox and PowerShell's Get-Member, over the mailbox store in exchange.xml under
// STANDIN_DATA. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Xml.Linq;

namespace StandIn
{
    internal static class ExchangeStore
    {
        public static XDocument Load()
        {
            return StandInData.Load("exchange.xml");
        }

        public static void Save(XDocument doc)
        {
            StandInData.Save("exchange.xml", doc);
        }
    }

    internal class ExchangeCmdlets
    {
        private static readonly string[] NewMailboxParameters =
        {
            "Alias", "Database", "Password", "Name", "SamAccountName", "UserPrincipalName", "OrganizationalUnit",
            "ResetPasswordOnNextLogon", "DisplayName", "FirstName", "Initials", "LastName", "DomainController"
        };

        private readonly XDocument _store = ExchangeStore.Load();

        public List<PSObject> Run(string name, Dictionary<string, object> parameters, List<PSObject> input, List<object> errors)
        {
            switch (name.ToLowerInvariant())
            {
                // Get-MailboxDatabase and Get-Mailbox ignore every parameter here and return all
                // rows; the Exchange cmdlets filter by Identity and their other parameters.
                case "get-mailboxdatabase":
                    return _store.Root.Elements("database").Select(d => new PSObject(new Dictionary<string, object>
                    {
                        { "Name", (string)d.Attribute("name") },
                        { "Server", (string)d.Attribute("server") },
                        { "StorageGroup", (string)d.Attribute("storageGroup") }
                    })).ToList();
                case "get-mailbox":
                    return _store.Root.Elements("mailbox").Select(Describe).ToList();
                case "get-member":
                    if (parameters.Count > 0)
                        throw new ParameterBindingException("A parameter cannot be found that matches parameter name '" + parameters.Keys.First() + "'.");
                    return GetMember(input, errors);
                case "new-mailbox":
                    return NewMailbox(parameters, errors);
                case "set-mailbox":
                    SetMailbox(parameters, errors);
                    return new List<PSObject>();
                default:
                    throw new CommandNotFoundException("The term '" + name + "' is not recognized as the name of a cmdlet.");
            }
        }

        private PSObject Describe(XElement mailbox)
        {
            return new PSObject(_store.Root.Elements("property").Select(p => new KeyValuePair<string, object>(
                (string)p.Attribute("name"),
                mailbox.Elements("value").Where(v => (string)v.Attribute("name") == (string)p.Attribute("name")).Select(v => v.Value).FirstOrDefault())));
        }

        /// <summary>
        /// One row per member of the piped objects: properties with their type, then methods.
        /// </summary>
        private List<PSObject> GetMember(List<PSObject> input, List<object> errors)
        {
            if (input == null || input.Count == 0)
            {
                errors.Add("You must specify an object for the Get-Member cmdlet.");
                return new List<PSObject>();
            }
            var members = _store.Root.Elements("property").Select(p => Member((string)p.Attribute("name"), "Property",
                string.Format("{0} {1} {{get;set;}}", p.Attribute("type").Value, p.Attribute("name").Value))).ToList();
            members.Add(Member("Clone", "Method", "System.Object Clone()"));
            members.Add(Member("Validate", "Method", "Microsoft.Exchange.Data.ValidationError[] Validate()"));
            return members;
        }

        private static PSObject Member(string name, string memberType, string definition)
        {
            return new PSObject(new Dictionary<string, object> { { "Name", name }, { "MemberType", memberType }, { "Definition", definition } });
        }

        private List<PSObject> NewMailbox(Dictionary<string, object> parameters, List<object> errors)
        {
            var unknown = parameters.Keys.FirstOrDefault(k => !NewMailboxParameters.Contains(k, StringComparer.OrdinalIgnoreCase));
            // An unknown parameter is written to Error here and the run goes on; PowerShell fails
            // parameter binding, so Invoke throws ParameterBindingException, as the Get-Member
            // case above does.
            if (unknown != null)
            {
                errors.Add("A parameter cannot be found that matches parameter name '" + unknown + "'.");
                return new List<PSObject>();
            }
            var database = Text(parameters, "Database");
            if (!_store.Root.Elements("database").Any(d => DatabaseIdentities(d).Contains(database, StringComparer.OrdinalIgnoreCase)))
            {
                errors.Add("Couldn't find database \"" + database + "\". Make sure you have typed it correctly.");
                return new List<PSObject>();
            }
            if (!(parameters.ContainsKey("Password") && parameters["Password"] is SecureString) || string.IsNullOrEmpty(Text(parameters, "Name")))
            {
                errors.Add("Name and Password (a SecureString) are required.");
                return new List<PSObject>();
            }
            var upn = Text(parameters, "UserPrincipalName");
            if (_store.Root.Elements("mailbox").Any(m => Value(m, "UserPrincipalName") == upn || Value(m, "Name") == Text(parameters, "Name")))
            {
                errors.Add("The mailbox " + upn + " already exists.");
                return new List<PSObject>();
            }
            var mailbox = new XElement("mailbox");
            // Password, ResetPasswordOnNextLogon and DomainController are accepted but neither
            // stored nor used; the Exchange cmdlet sets the new account's password and uses
            // DomainController to pick the domain controller.
            foreach (var key in new[] { "Alias", "Database", "Name", "SamAccountName", "UserPrincipalName", "OrganizationalUnit", "DisplayName", "FirstName", "Initials", "LastName" })
                if (parameters.ContainsKey(key))
                    mailbox.Add(new XElement("value", new XAttribute("name", key), Text(parameters, key)));
            _store.Root.Add(mailbox);
            ExchangeStore.Save(_store);
            return new List<PSObject> { Describe(mailbox) };
        }

        /// <summary>
        /// Each parameter must be a mailbox property and its value must fit the property's type.
        /// </summary>
        private void SetMailbox(Dictionary<string, object> parameters, List<object> errors)
        {
            var identity = Text(parameters, "Identity");
            var mailbox = _store.Root.Elements("mailbox").FirstOrDefault(m => new[] { "UserPrincipalName", "Alias", "Name" }.Any(k => string.Equals(Value(m, k), identity, StringComparison.OrdinalIgnoreCase)));
            if (mailbox == null)
            {
                errors.Add("The operation couldn't be performed because object '" + identity + "' couldn't be found.");
                return;
            }
            // DomainController is skipped rather than used to choose the domain controller, as
            // Set-Mailbox in Exchange does.
            foreach (var parameter in parameters.Where(p => !new[] { "Identity", "DomainController" }.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
            {
                var property = _store.Root.Elements("property").FirstOrDefault(p => string.Equals((string)p.Attribute("name"), parameter.Key, StringComparison.OrdinalIgnoreCase));
                string text;
                // As in New-Mailbox, a parameter that is not a mailbox property becomes an entry
                // in Error instead of the ParameterBindingException PowerShell throws.
                if (property == null)
                    errors.Add("A parameter cannot be found that matches parameter name '" + parameter.Key + "'.");
                else if ((text = Convert(property.Attribute("type").Value, parameter.Value)) == null)
                    errors.Add("Cannot process argument transformation on parameter '" + parameter.Key + "'.");
                else
                {
                    mailbox.Elements("value").Where(v => (string)v.Attribute("name") == (string)property.Attribute("name")).Remove();
                    mailbox.Add(new XElement("value", new XAttribute("name", (string)property.Attribute("name")), text));
                }
            }
            if (errors.Count == 0)
                ExchangeStore.Save(_store);
        }

        private static string Convert(string type, object value)
        {
            var text = value is string[] ? string.Join(",", (string[])value) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            bool b;
            DateTime d;
            TimeSpan t;
            int i;
            if (type.Contains("System.Boolean"))
                return value is bool || bool.TryParse(text, out b) ? text : null;
            if (type.Contains("System.DateTime"))
                return value is DateTime || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? text : null;
            if (type.Contains("EnhancedTimeSpan"))
                return value is TimeSpan || TimeSpan.TryParse(text, out t) ? text : null;
            if (type.Contains("System.Int32"))
                return value is int || int.TryParse(text, out i) ? text : null;
            return text;
        }

        private static IEnumerable<string> DatabaseIdentities(XElement database)
        {
            var name = (string)database.Attribute("name");
            var group = (string)database.Attribute("storageGroup");
            yield return name;
            if (group != null)
            {
                yield return group + "\\" + name;
                yield return database.Attribute("server").Value + "\\" + group + "\\" + name;
            }
        }

        private static string Text(Dictionary<string, object> parameters, string name)
        {
            object value;
            return parameters.TryGetValue(name, out value) && value != null ? value.ToString() : null;
        }

        private static string Value(XElement mailbox, string name)
        {
            return mailbox.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }
    }
}
