/*
 * Carries one user's account, name, password, mailbox settings and extra named properties as a WCF
 * data contract, and derives a secure password, a display name and a summary string from them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security;

namespace ADImportServiceLib.Data
{
    [DataContract]
    public class UserData
    {
        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string UserLogonName { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Initials { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool ChangePasswordAtLogon { get; set; }

        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string OrganizationalUnit { get; set; }

        [DataMember]
        public string DatabaseName { get; set; }
        
        /// <summary>
        /// Copies Password one character at a time into a new SecureString. Password must not be
        /// null, because ToCharArray is called on it.
        /// </summary>
        public SecureString GetSecurePassword()
        {
            var password = new SecureString();
			foreach (var character in Password.ToCharArray())
			{
				password.AppendChar(character);
			}
            return password;
        }

        /// <summary>
        /// Puts FirstName, Initials and LastName in that order with single spaces, then trims the
        /// ends. For example, "Ann", "B" and "Lee" give "Ann B Lee", and a LastName of "Lee" with
        /// the others empty gives "Lee".
        /// </summary>
        public string GetFullName()
        {
            if (string.IsNullOrEmpty(Initials) && string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName))
                return string.Empty;
            else if (string.IsNullOrEmpty(Initials))
            {
                return (FirstName + " " + LastName).Trim();
            }
            return string.Format("{0} {1} {2}", FirstName, Initials, LastName).Trim();
        }

        /// <summary>
        /// Serialized as a field, while the getter below creates an empty list whenever the field
        /// is null. Callers therefore never get null, even when the member was absent from the
        /// message.
        /// </summary>
        [DataMember]
        private List<UserProperty> _userProperties;

        public List<UserProperty> UserProperties
        {
            get
            {
                if (_userProperties == null)
                {
                    _userProperties = new List<UserProperty>();
                }
                return _userProperties;
            }
        }

        public override string ToString()
        {
            return string.Format("Account Name:{0} User Logon Name:{1} Alias:{2} Database:{3} Organizational Unit:{4} FullName:{5}", AccountName, UserLogonName, Alias, DatabaseName, OrganizationalUnit, GetFullName());
        }
    }
}
