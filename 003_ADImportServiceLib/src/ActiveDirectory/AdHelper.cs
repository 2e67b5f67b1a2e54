/*
 * Creates Active Directory user accounts and fills in their attributes, with helpers for group
 * membership, default container lookup and schema enumeration. A CreateAdAccount overload binds to
 * the target OU and hands off to CreateAccount. It binds either by a serverless path under the
 * current identity or on a given server with given credentials. CreateAccount creates the object,
 * enables it, sets the password and password flags, then writes the remaining properties through
 * CreateCustomProperties. That step converts each value with TypeConverter according to the schema
 * and routes group names to AddUserToGroup. Property writes depend on the static schema cache that
 * EnumerateADproperties fills, so an enumeration must run in the process before accounts are
 * created, or every custom property is skipped.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.AccessControl;
using ADImportServiceLib.Data;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using ADImportServiceLib.Exchange;
using System.Linq;

namespace ADImportServiceLib.ActiveDirectory
{
	public class AdHelper
	{
		/// <summary>
		/// Set only by the credentialed CreateAdAccount overload; when it and _host are both
		/// non-empty, AddUserToGroup opens its principal context with explicit credentials instead
		/// of the process identity.
		/// </summary>
		private string _password = string.Empty;
		private string _host = string.Empty;
		private readonly Logging _log = new Logging();

		/// <summary>
		/// Binds to the OU by a serverless LDAP path, so the directory is reached under the current
		/// thread identity; _password and _host stay empty, so later group changes also use that
		/// identity.
		/// </summary>
		public virtual void CreateAdAccount(UserData userData, out string message)
		{
			message = string.Empty;
			var ouDirectoryEntry = new DirectoryEntry("LDAP://" + userData.OrganizationalUnit);
			CreateAccount(userData, ouDirectoryEntry, out message);
		}

		public virtual void CreateAdAccount(UserData userData, string ipAddress, string username, string password, out string message)
		{
			message = string.Empty;
			var ouDirectoryEntry = new DirectoryEntry(string.Format("LDAP://{0}/{1}", ipAddress, userData.OrganizationalUnit), username, password);
			_password = password; 
			_host = ipAddress;
			CreateAccount(userData, ouDirectoryEntry, out message);
		}

		#region AD properties static values
		/// <summary>
		/// Bit flags of the userAccountControl attribute; this class uses only ACCOUNTDISABLE and
		/// DONT_EXPIRE_PASSWORD, clearing or setting them with bitwise operations on the stored
		/// value.
		/// </summary>
		private const int SCRIPT = 0x0001; // 0000 0000 0000 0001b
		private const int ACCOUNTDISABLE = 0x0002; // 0000 0000 0000 0010b
		private const int HOMEDIR_REQUIRED = 0x0008; // 0000 0000 0000 1000b
		private const int LOCKOUT = 0x0010; // 0000 0000 0001 0000b
		private const int PASSWD_NOTREQD = 0x0020; // 0000 0000 0010 0000b
		private const int PASSWD_CANT_CHANGE = 0x0040; // 0000 0000 0100 0000b
		private const int ENCRYPTED_TEXT_PWD_ALLOWED = 0x0080; // 0000 0000 1000 0000b
		private const int TEMP_DUPLICATE_ACCOUNT = 0x0100; // 0000 0001 0000 0000b
		private const int NORMAL_ACCOUNT = 0x0200; // 0000 0010 0000 0000b
		private const int INTERDOMAIN_TRUST_ACCOUNT = 0x0800; // 0000 1000 0000 0000b
		private const int WORKSTATION_TRUST_ACCOUNT = 0x1000; // 0001 0000 0000 0000b
		private const int SERVER_TRUST_ACCOUNT = 0x2000; // 0010 0000 0000 0000b
		private const int DONT_EXPIRE_PASSWORD = 0x10000; // 0000 0001 0000 0000 0000 0000b
		private const int MNS_LOGON_ACCOUNT = 0x20000; // 0000 0010 0000 0000 0000 0000b
		private const int SMARTCARD_REQUIRED = 0x40000; // 0000 0100 0000 0000 0000 0000b
		private const int TRUSTED_FOR_DELEGATION = 0x80000; // 0000 1000 0000 0000 0000 0000b
		private const int NOT_DELEGATED = 0x100000; // 0001 0000 0000 0000 0000 0000b
		private const int USE_DES_KEY_ONLY = 0x200000; // 0010 0000 0000 0000 0000 0000b
		private const int DONT_REQ_PREAUTH = 0x400000; // 0100 0000 0000 0000 0000 0000b
		private const int PASSWORD_EXPIRED = 0x800000; // 1000 0000 0000 0000 0000 0000b
		private const int TRUSTED_TO_AUTH_FOR_DELEGATION = 0x1000000; // 0001 0000 0000 0000 0000 0000 0000b
		#endregion

		/// <summary>
		/// Adds an Allow or Deny rule for the change-password extended right to both the Self and
		/// Everyone principals, then commits the security descriptor. Rules are only added;
		/// existing rules on the object are left as they are.
		/// </summary>
		private void SetCanChangePassword(DirectoryEntry user, bool canChangePwd)
		{
			Guid guidChangePassword = new Guid("{ab721a53-1e2f-11d0-9819-00aa0040529b}"); //"User-Change-Password";
			IdentityReference everyoneAccount = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			IdentityReference selfAccount = new SecurityIdentifier(WellKnownSidType.SelfSid, null);

			ActiveDirectoryAccessRule selfRule = new ActiveDirectoryAccessRule(
				selfAccount,
				ActiveDirectoryRights.ExtendedRight,
				canChangePwd ? AccessControlType.Allow : AccessControlType.Deny, 
				guidChangePassword);

			ActiveDirectoryAccessRule everyoneRule = new ActiveDirectoryAccessRule(
				everyoneAccount,
				ActiveDirectoryRights.ExtendedRight,
				canChangePwd ? AccessControlType.Allow : AccessControlType.Deny,
				guidChangePassword);

			user.ObjectSecurity.AddAccessRule(selfRule);
			user.ObjectSecurity.AddAccessRule(everyoneRule);
			user.CommitChanges();
		}

		/// <summary>
		/// Runs a fixed sequence: create, enable, password, password flags, custom properties. Each
		/// step commits before the next, because later steps read userAccountControl back from the
		/// stored object. It throws when the password cannot be set; other property failures end up
		/// in message.
		/// </summary>
		private void CreateAccount(UserData userData, DirectoryEntry ou, out string message)
		{
			_log.Debug("AdHelper", string.Format("Creating AD account {0}", userData.AccountName));
			message = string.Empty;
			DirectoryEntry user = null;

			// A property mapped to cn supplies the relative name and is removed from the list, so
			// CreateCustomProperties does not write cn again on the existing object; without one
			// the account name is used, e.g. account name acct1 gives CN=acct1.
			if (userData.UserProperties.Any(item => item.MappedName == "cn"))
			{
				var userProperty = userData.UserProperties.Where(item => item.MappedName == "cn").FirstOrDefault();
				if (userProperty != null)
				{
					string cn = userProperty.Value;
					user = ou.Children.Add("CN=" + cn, "user");
					userData.UserProperties.Remove(userProperty);
				}
			}
			else
			{
				user = ou.Children.Add("CN=" + userData.AccountName, "user");
			}
			
			// Set the Account Name
			user.Properties["samAccountName"].Value = userData.AccountName;
			// This first commit writes the new object to the directory; every later step modifies
			// an existing entry.
			user.CommitChanges();

			// Open the account for editing by enabling it
			int accountControl = (int)user.Properties["userAccountControl"].Value;
			// Clears only the disable bit and keeps the rest, e.g. 0x0202 & ~0x0002 = 0x0200.
			user.Properties["userAccountControl"].Value = accountControl & ~ACCOUNTDISABLE;
			user.CommitChanges();

			// Set Password
			try
			{
				// Invoke Password Change
				user.Invoke("SetPassword", new object[] { userData.Password });
				user.CommitChanges();

				// Check if the value 'ChangePasswordOnNextLogon'
				var changePwdOnLogon = userData.UserProperties.FirstOrDefault(it => it.Name.Equals("ChangePasswordOnNextLogon", StringComparison.InvariantCultureIgnoreCase));

				// pwdLastSet 0 makes the user change the password at next logon and -1 sets it to
				// the current time. A flag that does not parse as a boolean leaves pwdLastSet
				// untouched, while a missing flag defaults to forcing the change.
				if (changePwdOnLogon != null)
				{
					bool changeAtLogon = false;
					if (bool.TryParse(changePwdOnLogon.Value, out changeAtLogon))
					{
						user.Properties["pwdLastSet"].Value = changeAtLogon ? 0 : -1;
					}
				}
				else
				{
					user.Properties["pwdLastSet"].Value = 0;
				}

				user.CommitChanges();
			}
			catch (Exception excep)
			{
				// An account whose password could not be set is disabled again, so it can't be used
				// without one, and the failure goes to the caller.
				_log.Error(string.Format("The password can not be set for user {0}", userData.AccountName), excep);
				user.Properties["userAccountControl"].Value = (int)user.Properties["userAccountControl"].Value | ACCOUNTDISABLE;
				user.CommitChanges();
				throw;
			}

			// set properties
			
			// Check if the value 'Password never expires'
			var passwNeverExpires = userData.UserProperties.FirstOrDefault(it => it.Name.Equals("PasswordNeverExpires", StringComparison.InvariantCultureIgnoreCase));
			bool convertedValue = false;

			// Only a parsed true adds DONT_EXPIRE_PASSWORD to the value read back, e.g. 0x0200 |
			// 0x10000 = 0x10200; false or an unparsable value leaves the flags as they are.
			if (passwNeverExpires != null && bool.TryParse(passwNeverExpires.Value, out convertedValue))
			{
				if (convertedValue)
				{
					// get current value
					accountControl = (int)user.Properties["userAccountControl"].Value;
					// add flag
					user.Properties["userAccountControl"].Value = accountControl | DONT_EXPIRE_PASSWORD;
					user.CommitChanges();
				}
			}
			// Check if the value 'CannotChangePassword'
			var cannotChangePwd = userData.UserProperties.FirstOrDefault(it => it.Name.Equals("CannotChangePassword", StringComparison.InvariantCultureIgnoreCase));
			convertedValue = false;

			// As above, only a parsed true acts, adding Deny rules through SetCanChangePassword;
			// false adds no rule.
			if (cannotChangePwd != null && bool.TryParse(cannotChangePwd.Value, out convertedValue))
			{
				if (convertedValue)
				{
					SetCanChangePassword(user, false);
				}
			}
			
			// Property failures here do not throw; their names come back in message, which becomes
			// this method's own out value.
			CreateCustomProperties(userData, ou, user, out message);
			ou.Close();
			user.Close();
		}

		/// <summary>
		/// Adds the user, found by its cn value, to the named group and returns whether membership
		/// holds after saving. When no group of that name is found, a new GroupPrincipal is built
		/// with that name, so Save stores it as a new group. Returns false when the user is not
		/// found, and logs and returns false on any exception, so callers never see a throw.
		/// </summary>
		public bool AddUserToGroup(DirectoryEntry user, string groupName, string domain, string userName)
		{
			bool isMember = false;
			try
			{
				PrincipalContext context = null;
				if (!string.IsNullOrEmpty(_password) && !string.IsNullOrEmpty(_host))
				{
					context = new PrincipalContext(ContextType.Domain, domain, userName, _password);
				}
				else
				{
					context = new PrincipalContext(ContextType.Domain, domain);
				}


				GroupPrincipal principal = GroupPrincipal.FindByIdentity(context, groupName) ?? new GroupPrincipal(context, groupName);
				UserPrincipal returnValue = UserPrincipal.FindByIdentity(context, user.Properties["cn"].Value.ToString());

				if (returnValue != null)
				{
					principal.Members.Add(returnValue);
					principal.Save();
					isMember = returnValue.IsMemberOf(principal);
				}
			}
			catch (Exception exc)
			{
				_log.Warning("AdHelper", exc);
			}
			return isMember;
		}

		/// <summary>
		/// Turns a property's string value into the CLR type its declared syntax names, returning
		/// an object array for multi-valued attributes. On the single-valued path, a null Type
		/// returns the string unchanged. A value that fails to parse falls through to the plain
		/// string, e.g. Type "int" with Value "abc" returns "abc".
		/// </summary>
		public object TypeConverter(UserProperty item, bool isSingle)
		{
			if (isSingle)
			{
				if (item.Type == null)
				{
					return item.Value;
				}

				switch (item.Type.ToLower())
				{
					case "bool":
						{
							bool returnValue = false;
							if (bool.TryParse(item.Value, out returnValue))
							{
								return returnValue;
							}
							break;
						}
					case "int":
						{
							int ret = 0;
							if (int.TryParse(item.Value, out ret))
							{
								return ret;
							}
							break;
						}
					case "int64":
						{
							long ret = 0;
							if (long.TryParse(item.Value, out ret))
							{
								return ret;
							}
							break;
						}
					case "generalizedtime":
					case "utctime":
						{
							DateTime ret;
							if (DateTime.TryParse(item.Value, out ret))
							{
								return ret;
							}
							break;
						}
					case "directorystring":
						{
							return item.Value;
						}
					default:
						{
							return item.Value;
						}
				}
				return item.Value;
			}
			else
			{
				List<object> returnValue = new List<object>();
				// The multi-valued path needs a non-null Value. Elements are split on commas and
				// each one that does not parse is kept as a string, e.g. Type null with Value
				// "5,x" yields { 5L, "x" }.
				var split = item.Value.Split(',');
				if (item.Type == null)
				{
					foreach (var it in split)
					{
						long ret = 0;
						if (long.TryParse(it, out ret))
						{
							returnValue.Add(ret);
						}
						else
						{
							returnValue.Add(it);
						}
					}
					return returnValue.ToArray();
				}

				switch (item.Type.ToLower())
				{
					case "bool":
						foreach (var it in split)
						{
							bool ret = false;
							if (bool.TryParse(it, out ret))
							{
								returnValue.Add(ret);
							}
							else
							{
								returnValue.Add(it);
							}
						}
						break;
					case "int":
						foreach (var it in split)
						{
							int ret = 0;
							if (int.TryParse(it, out ret))
							{
								returnValue.Add(ret);
							}
							else
							{
								returnValue.Add(it);
							}
						}
						break;
					case "int64":
						foreach (var it in split)
						{
							long ret = 0;
							if (long.TryParse(it, out ret))
							{
								returnValue.Add(ret);
							}
							else
							{
								returnValue.Add(it);
							}
						}
						break;
					case "generalizedtime":
					case "utctime":
						foreach (var it in split)
						{
							DateTime ret;
							if (DateTime.TryParse(it, out ret))
							{
								returnValue.Add(ret);
							}
							else
							{
								returnValue.Add(it);
							}
						}
						break;
					case "dn":
					case "dnwithbinary":
					case "dnwithstring":
						// Distinguished names contain commas themselves, so these syntaxes split
						// on '|' instead, e.g. "CN=a,DC=b|CN=c,DC=b" gives two elements; each is
						// still tried as a DateTime before being kept as a string.
						split = item.Value.Split('|');
						foreach (var it in split)
						{
							DateTime ret;
							if (DateTime.TryParse(it, out ret))
							{
								returnValue.Add(ret);
							}
							else
							{
								returnValue.Add(it);
							}
						}
						break;
					case "directorystring":
						// Elements are kept as split, without trimming, so "a, b" stores "a" and "
						// b".
						returnValue.AddRange(split.Cast<object>());
						break;
					default:
						returnValue.AddRange(split.Cast<object>());
						break;
				}
				return returnValue.ToArray();
			}
		}

		/// <summary>
		/// Writes every listed property that matches a cached schema property by common name, with
		/// one commit per property, and collects the names of those that fail into message. A
		/// property whose name is not in the schema cache is skipped and not reported.
		/// </summary>
		private void CreateCustomProperties(UserData userData, DirectoryEntry ou, DirectoryEntry user, out string message)
		{
			message = string.Empty;
			var wrongProps = new List<string>();

			if (userData.UserProperties == null) return;

			foreach (var item in userData.UserProperties)
			{
				if (item == null) continue;

				try
				{
					var schemaProperty = _properties.FirstOrDefault(it => it.CommonName.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase));
					if (schemaProperty == null)
					{
						continue;
					}

					// special handling depending on MappedName
					if (item.MappedName.Equals("memberof", StringComparison.InvariantCultureIgnoreCase))
					{
						// The OU parent's Name is used as the domain for the principal context,
						// and ou.Username passes on the account the OU entry was opened with. A
						// property name is added to wrongProps once for each group that fails, so
						// it can repeat.
						string domain = ou.Parent.Properties["Name"].Value.ToString();
						var array = item.Value.Split(',');
						var groups = array.Select(it => it.Trim()).ToList();

						foreach (string group in groups)
						{
							try
							{
								if (!AddUserToGroup(user, group, domain, ou.Username))
								{
									wrongProps.Add(item.Name);
								}
							}
							catch (Exception exc)
							{
								_log.Error("AdHelper", exc);
							}
						}
						continue;
					}

					try
					{
						// The typed value is tried first; if the write or commit throws, the raw
						// string is written instead, and a failure of that retry reaches the outer
						// catch.
						user.Properties[item.MappedName].Value = TypeConverter(item, schemaProperty.IsSingleValued);
						user.CommitChanges();
					}
					catch (Exception ad)
					{
						_log.Warning("AdHelper", ad.Message);
						_log.Warning("AdHelper", "Trying set string value because of previous failure");
						user.Properties[item.MappedName].Value = item.Value;
						user.CommitChanges();
					}
					
				}
				catch (Exception exc)
				{
					// The failed value stays in the entry's cache, so the created user is bound
					// again before the next property is written.
					user = ou.Children.Find(user.Name, "user");
					wrongProps.Add(item.Name);
					_log.Error("this", exc.Message);
				}
			}

			if (wrongProps.Count > 0)
			{
				// For example, account acct1 with failing title and memberOf gives "User:acct1
				// Properties:title, memberOf"; with no failures message stays empty.
				message = string.Format(@"User:{0} Properties:{1}", userData.AccountName, string.Join(", ", wrongProps.ToArray()));
			}

		}

		/// <summary>
		/// Builds the default Users container from the defaultNamingContext in RootDSE, e.g.
		/// DC=corp,DC=local gives CN=Users,DC=corp,DC=local. This overload lets lookup failures
		/// propagate, whereas the server overload below logs them and returns an empty string.
		/// </summary>
		public string GetDefaultOrganizationalUnit()
		{
			string domainName;
			using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
			{
				domainName = rootDSE.Properties["defaultNamingContext"].Value.ToString();
			}

			return "CN=Users," + domainName;
		}

		public string GetDefaultOrganizationalUnit(string ipAddress, string username, string password)
		{
			try
			{
				string domainName;
				using (var rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/RootDSE", ipAddress), username, password))
				{
					domainName = rootDSE.Properties["defaultNamingContext"].Value.ToString();
				}

				return "CN=Users," + domainName;
			}
			catch (Exception exc)
			{
				_log.Error("AdHelper", exc);
			}
			return string.Empty;
		}

		/// <summary>
		/// Static, so one schema cache is shared by every AdHelper in the process; each enumeration
		/// replaces it, and until one runs it is empty.
		/// </summary>
		private static IEnumerable<ActiveDirectorySchemaProperty> _properties = new List<ActiveDirectorySchemaProperty>();

		/// <summary>
		/// Any failure, bad credentials included, is logged and rethrown as an ArgumentException
		/// with a fixed message, so the original exception reaches only the log.
		/// </summary>
		public List<PropertiesDataContainer> EnumerateADproperties(string ipAddress, string username, string password)
		{
			try
			{
				DirectoryContext context = new DirectoryContext(DirectoryContextType.DirectoryServer,
					ipAddress, username, password);
				var adSchema = ActiveDirectorySchema.GetSchema(context);
				return EnumerateADpropertiesInternal(adSchema);
			}
			catch (Exception exc)
			{
				_log.Error("Can not enumarate AD propeties", exc);
				throw new ArgumentException("Current host is not valid Domain Controller");
			}
		}

		/// <summary>
		/// Same as the overload above, but reads the schema of the current forest under the process
		/// identity.
		/// </summary>
		public List<PropertiesDataContainer> EnumerateADproperties()
		{
			try
			{
				var adSchema = ActiveDirectorySchema.GetCurrentSchema();
				return EnumerateADpropertiesInternal(adSchema);
			}
			catch (Exception exc)
			{
				_log.Error("Can not enumarate AD propeties", exc);
				throw new ArgumentException("Current host is not valid Domain Controller");
			}
		}

		/// <summary>
		/// Reads every mandatory and optional property of the user class and caches them for
		/// CreateCustomProperties. It returns one container per property: LDAP name as Name, common
		/// name as Value, syntax enum name as Type. Lowercased, syntax names such as Bool, Int64,
		/// GeneralizedTime or DN match the cases TypeConverter switches on.
		/// </summary>
		private static List<PropertiesDataContainer> EnumerateADpropertiesInternal(ActiveDirectorySchema schema)
		{
			var objClass = schema.FindClass("user");
			var allProps = objClass.GetAllProperties();
			_properties = allProps.Cast<ActiveDirectorySchemaProperty>();

			var result = allProps.Cast<ActiveDirectorySchemaProperty>().Select(p => new PropertiesDataContainer
			{
				Name = p.Name, 
				Value = p.CommonName,
				Type = p.Syntax.ToString()
			}).ToList();

			return result;
		}
	}
}
