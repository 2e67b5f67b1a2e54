using System;

using System.ServiceModel;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;

namespace UserImportTool.AdImportService
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
    [ServiceContract(ConfigurationName = "AdImportService.IAdImportService")]
    public interface IAdImportService
    {
        [OperationContract(Action = "http://tempuri.org/IAdImportService/Initialize", ReplyAction = "http://tempuri.org/IAdImportService/InitializeResponse")]
        void Initialize();

        [OperationContract(Action = "http://tempuri.org/IAdImportService/SetCredentials", ReplyAction = "http://tempuri.org/IAdImportService/SetCredentialsResponse")]
        void SetCredentials(string encodedCredentials);

        [OperationContract(Action = "http://tempuri.org/IAdImportService/CreateAdAccount", ReplyAction = "http://tempuri.org/IAdImportService/CreateAdAccountResponse")]
        void CreateAdAccount(UserData user);

        [OperationContract(Action = "http://tempuri.org/IAdImportService/CreateMailbox", ReplyAction = "http://tempuri.org/IAdImportService/CreateMailboxResponse")]
        string CreateMailbox(UserData user);

        [OperationContract(Action = "http://tempuri.org/IAdImportService/GetMailboxDatabases", ReplyAction = "http://tempuri.org/IAdImportService/GetMailboxDatabasesResponse")]
        MailboxDatabase[] GetMailboxDatabases();

        [OperationContract(Action = "http://tempuri.org/IAdImportService/EnumerateADProperties", ReplyAction = "http://tempuri.org/IAdImportService/EnumerateADPropertiesResponse")]
        PropertiesDataContainer[] EnumerateADProperties(string ipAddress, string username, string password);

        [OperationContract(Action = "http://tempuri.org/IAdImportService/EnumerateMailboxProperties", ReplyAction = "http://tempuri.org/IAdImportService/EnumerateMailboxPropertiesResponse")]
        PropertiesDataContainer[] EnumerateMailboxProperties();

        [OperationContract(Action = "http://tempuri.org/IAdImportService/Ping", ReplyAction = "http://tempuri.org/IAdImportService/PingResponse")]
        bool Ping();

        [OperationContract(Action = "http://tempuri.org/IAdImportService/GetVersion", ReplyAction = "http://tempuri.org/IAdImportService/GetVersionResponse")]
        string GetVersion();

    }

}
