using System;
using System.Collections.Generic;
using System.Linq;
using ADImportServiceLib.Data;

namespace UserImportTool
{
    /// <summary>
    /// The server properties every import needs; they are always listed and can't be removed.
    /// </summary>
    public static class MandatoryFieldsHelper
    {
        /// <summary>
        /// Directory account: its account name and password.
        /// </summary>
        public static readonly string[] ADMandatoryFields = { "sAMAccountName", "Password" };

        /// <summary>
        /// Mailbox: what New-Mailbox takes besides the database and the OU.
        /// </summary>
        public static readonly string[] ExchangeMandatoryFields = { "Name", "Alias", "SamAccountName", "Password", "FirstName", "Initials", "LastName" };

        /// <summary>
        /// A user to create from its values, each mapped to its server property's name: the
        /// mandatory ones fill the account, every other value that is set stays a property.
        /// </summary>
        public static UserData ToUserData(List<UserProperty> values, bool adOnly, string organizationalUnit, string databaseName)
        {
            Func<string, string> value = name => values.Where(v => v.MappedName == name).Select(v => v.Value).FirstOrDefault();
            var data = new UserData { OrganizationalUnit = organizationalUnit, DatabaseName = databaseName, Password = value("Password") };
            if (adOnly)
            {
                data.AccountName = data.UserLogonName = value("sAMAccountName");
            }
            else
            {
                data.AccountName = value("Name");
                data.UserLogonName = value("SamAccountName");
                data.Alias = value("Alias");
                data.FirstName = value("FirstName");
                data.Initials = value("Initials");
                data.LastName = value("LastName");
            }
            var mandatory = adOnly ? ADMandatoryFields : ExchangeMandatoryFields;
            data.UserProperties.AddRange(values.Where(v => !mandatory.Contains(v.MappedName) && !string.IsNullOrEmpty(v.Value)));
            return data;
        }
    }
}
