/*
 * Service front end that creates AD accounts and Exchange mailboxes under configured credentials.
 * Initialize reads whether to impersonate. SetCredentials decodes the credentials and, while
 * impersonating, records the domain name that each Exchange operation assigns to its Exchange
 * instance, so it must run before those operations. Each AD or Exchange call builds a fresh helper
 * or instance, wraps the work in an AdImpersonator when impersonation is on and credentials exist,
 * and disposes it in a finally block.
 */
using System.Collections.Generic;
using System.Configuration;
using System;
using System.Reflection;
using ADImportServiceLib.Data;
using System.DirectoryServices.ActiveDirectory;
using ADImportServiceLib.PsWrapper;
using ADImportServiceLib.ActiveDirectory;
using ADImportServiceLib.Exchange;

namespace ADImportServiceLib
{
	public class AdImportService : IAdImportService
	{
		private readonly Logging _log = new Logging();
		private string _domainName;
		private ExchangeServerLoginInfo _credentials;
		private bool _useImpersonation;

		public void Initialize()
		{
			Logging.SetLogFileName("UserImportService.log");

			_log.Info("AdImportService", "Started");

			try
			{
				string useImpersonation = ConfigurationManager.AppSettings["UseImpersonation"];
				// A missing setting or any error reading it turns impersonation on; a present
				// value turns it on only when it equals "true", ignoring case.
				_useImpersonation = useImpersonation != null ? useImpersonation.ToLower() == "true" : true;
			}
			catch
			{
				_useImpersonation = true;
			}
		}

		public void SetCredentials(string encodedCredentials)
		{
			_log.Info("AdImportService", "SetCredentials");
			_credentials = ExchangeServerLoginInfo.FromSerializedString(encodedCredentials);

			// The domain lookup runs inside the impersonation, so the domain is resolved under the
			// supplied account.
			using (new AdImpersonator(_credentials.Domain, _credentials.Login, _credentials.Password))
			{
				_domainName = Domain.GetCurrentDomain().Name;
				_log.Info("AdImportService", "Successfully logged in. Domain name: " + _domainName);
			}
		}

		/// <summary>
		/// Uses the serverless AdHelper overload, so the account is created under the impersonated
		/// identity when impersonation is active. The property-failure message is discarded, and
		/// only a password failure surfaces as an exception.
		/// </summary>
		public void CreateAdAccount(UserData user)
		{
			AdImpersonator impersonator = null;
			try
			{
				if (_useImpersonation && _credentials != null)
				{
					impersonator = new AdImpersonator(_credentials.Domain, _credentials.Login, _credentials.Password);
				}

				string message = string.Empty;
				_log.Info("AdImportService", "CreateAdAccount");

				AdHelper helper = new AdHelper();
				helper.CreateAdAccount(user, out message);
			}
			finally
			{
				if (impersonator != null)
				{
					impersonator.Dispose();
				}
			}
		}

		public List<PropertiesDataContainer> EnumerateADProperties(string ipAddress, string username, string password)
		{
			_log.Info("AdImportService", "EnumerateADProperties");

			AdHelper helper = new AdHelper();
			return helper.EnumerateADproperties(ipAddress, username, password);
		}

		public string CreateMailbox(UserData user)
		{
			string message = string.Empty;
			_log.Info("AdImportService", "CreateMailbox");

			var psSettings = GetSettings();
			ExchangeBase exchange = ExchangeFactory.GetExchangeInstance(psSettings);

			if (exchange == null)
			{
				throw new InvalidOperationException("No suitable Exchange instance was found.");
			}

			exchange.Domain = _domainName;

			AdImpersonator impersonator = null;
			try
			{
				// Unlike CreateAdAccount, impersonation here also requires the Exchange instance
				// to ask for it.
				if (exchange.ImpersonationRequired && _useImpersonation && _credentials != null)
				{
					impersonator = new AdImpersonator(_credentials.Domain, _credentials.Login, _credentials.Password);
				}
				exchange.CreateMailbox(user, out message);
			}
			finally
			{
				if (impersonator != null)
				{
					impersonator.Dispose();
				}
			}
			return message;
		}

		public List<MailboxDatabase> GetMailboxDatabases()
		{
			_log.Info("AdImportService", "GetMailboxDatabases");

			var psSettings = GetSettings();
			ExchangeBase exchange = ExchangeFactory.GetExchangeInstance(psSettings);

			if (exchange == null)
			{
				throw new InvalidOperationException("No suitable Exchange instance was found.");
			}
			exchange.Domain = _domainName;

			return exchange.GetMailboxDatabases();
		}

		public List<PropertiesDataContainer> EnumerateMailboxProperties()
		{
			var psSettings = GetSettings();
			ExchangeBase exchange = ExchangeFactory.GetExchangeInstance(psSettings);

			if (exchange == null)
			{
				throw new InvalidOperationException("No suitable Exchange instance was found.");
			}
			exchange.Domain = _domainName;

			return exchange.EnumerateMailboxProperties();
		}

		public bool Ping()
		{
			return true;
		}

		public string GetVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// The only setting passed to the factory is the executor type, naming the local PowerShell
		/// executor by its full type name.
		/// </summary>
		private Dictionary<string, object> GetSettings()
		{
			var settingsDict = new Dictionary<string, object>();
			settingsDict[PsInitParametersNames.ExecutorType] = typeof(LocalPsExecutor).FullName;

			return settingsDict;
		}
	}
}
