using System;

namespace Exceptions
{
    /// <summary>
    /// The service could not be installed or started on the host.
    /// </summary>
    public class InstallationException : Exception
    {
        public InstallationException(string message) : base(message)
        {
        }
    }
}
