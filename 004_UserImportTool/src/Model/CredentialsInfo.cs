using System;
using System.Net;
using System.Text.RegularExpressions;
using System.DirectoryServices.ActiveDirectory;

namespace UserImportTool.Model
{
    public class CredentialsInfo
    {
        string _domain = String.Empty;
        string _hostname = String.Empty;

        public bool IgnoreCreds { set; get; }

        public string Hostname
        {
            set
            {
                // Every assignment goes through ValidateIPAddress, so reads return the bracketed
                // form for IPv6 literals.
                _hostname = ValidateIPAddress(value);
            }
            get
            {
                return _hostname;
            }
        }

        public string Domain
        {
            get
            {
                if (IgnoreCreds)
                {
                    try
                    {
                        // Each read repeats this lookup; the stored domain is returned only when
                        // the lookup throws.
                        return System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;
                    }
                    catch (Exception)
                    {
                        Logger.Log.Error("Can not get current domain");
                    }
                }

                return _domain;

            }
            set
            {
                _domain = value;
            }
        }

        public string Username { set; get; }

        public string Password { set; get; }
        
        public string FullLogin
        {
            get
            {
                string userName = Username;
                if (String.IsNullOrEmpty(Domain) == false)
                {
                    // For example, Domain "CORP" and Username "admin" give "CORP\admin"; with an
                    // empty domain, the bare username is returned. Domain is read twice here, so
                    // with IgnoreCreds the lookup runs twice.
                    userName = String.Format("{0}\\{1}", Domain, Username);
                }

                return userName;
            }
        }

        private string ValidateIPAddress(string host)
        {
            //check for IPV6 and wrap it in brackets
            IPAddress address = null;
            if (IPAddress.TryParse(host, out address))
            {
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    if (Regex.IsMatch(host, @"^\[.*\]") == false)
                    {
                        host = String.Format("[{0}]", host);
                    }
                }
            }
            return host;
        }
    }
}
