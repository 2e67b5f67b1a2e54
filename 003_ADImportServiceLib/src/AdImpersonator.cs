using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ADImportServiceLib
{
	/// <summary>
	/// Logs on with the given credentials and impersonates that identity until disposed, as in
	/// using (new AdImpersonator(domain, login, password)) { ... }. A failed logon throws.
	/// </summary>
	public class AdImpersonator : IDisposable
	{
		private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
		private const int LOGON32_PROVIDER_WINNT50 = 3;

		private readonly Logging _log = new Logging();
		private IntPtr _token = IntPtr.Zero;
		private WindowsImpersonationContext _context;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
		private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		public AdImpersonator(string domain, string login, string password)
		{
			// New credentials keep the local identity and use the given ones for the network,
			// which is what the directory and Exchange calls need.
			if (!LogonUser(login, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
			{
				var error = Marshal.GetLastWin32Error();
				_log.Error("AdImpersonator", "LogonUser failed for " + domain + "\\" + login + ": " + error);
				throw new Win32Exception(error);
			}
			_context = new WindowsIdentity(_token).Impersonate();
		}

		public void Dispose()
		{
			if (_context != null)
			{
				_context.Undo();
				_context = null;
			}
			if (_token != IntPtr.Zero)
			{
				CloseHandle(_token);
				_token = IntPtr.Zero;
			}
		}
	}
}
