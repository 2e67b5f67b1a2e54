using System.Collections.Generic;
using System.ServiceModel;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;
using ADImportServiceLib.PsWrapper;

namespace ADImportServiceLib
{
    /// <summary>
    /// WCF contract; changing an operation signature breaks clients that were built against it.
    /// </summary>
    [ServiceContract]
    public interface IAdImportService
    {
		/// <summary>
		/// Initializes the service
		/// </summary>
		[OperationContract]
		void Initialize();

        /// <summary>
        /// The format expected for the encoded credentials is set by the implementation.
        /// </summary>
        [OperationContract]
        void SetCredentials(string encodedCredentials);

        [OperationContract]
        void CreateAdAccount(UserData user);

        [OperationContract]
        string CreateMailbox(UserData user);

        [OperationContract]
        List<MailboxDatabase> GetMailboxDatabases();

		/// <summary>
		/// Enumerate AD properties and returns them along with mapping information.
		/// </summary>
		/// <param name="username">username</param>
		/// <param name="password">password</param>
		/// <param name="ipAddress">ipAddress</param>
		[OperationContract]
		List<PropertiesDataContainer> EnumerateADProperties(string ipAddress, string username, string password);

		/// <summary>
		/// Enumerate mailbox properties and returns them along with mapping information.
		/// </summary>
		[OperationContract]
		List<PropertiesDataContainer> EnumerateMailboxProperties();

		[OperationContract]
		bool Ping();

        [OperationContract]
        string GetVersion();
    }
}
