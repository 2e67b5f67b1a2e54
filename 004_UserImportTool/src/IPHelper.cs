using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace UserImportTool
{
    public static class IPHelper
    {
        /// <summary>
        /// Resolves the host and pings it; the message says why it is not usable, and is empty
        /// when it is.
        /// </summary>
        public static bool CheckValidIP(string host, out string message)
        {
            message = string.Empty;
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host.Trim('[', ']'));
            }
            catch (Exception ex)
            {
                Logger.Log.Debug(ex.Message);
                message = string.Format("The address {0} is not valid.", host);
                return false;
            }

            try
            {
                using (var ping = new Ping())
                {
                    if (ping.Send(addresses[0], 3000).Status == IPStatus.Success)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Debug(ex.Message);
            }
            message = string.Format("The host {0} is not responding.", host);
            return false;
        }

        /// <summary>
        /// Whether the host is this machine: loopback, its name or one of its addresses.
        /// </summary>
        public static bool IsLocalIP(this string host)
        {
            try
            {
                var local = Dns.GetHostAddresses(Dns.GetHostName());
                return Dns.GetHostAddresses(host.Trim('[', ']')).Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
            }
            catch (Exception ex)
            {
                Logger.Log.Debug(ex.Message);
                return false;
            }
        }
    }
}
