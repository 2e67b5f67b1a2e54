using System.ServiceModel;
using UserImportTool.AdImportService;
using System.CodeDom.Compiler;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;
using System.ServiceModel.Channels;

namespace UserImportTool.AdImportService
{
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AdImportServiceClient : System.ServiceModel.ClientBase<IAdImportService>, IAdImportService {
        
        public AdImportServiceClient() {
        }
        
        public AdImportServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AdImportServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AdImportServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AdImportServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void Initialize() {
            base.Channel.Initialize();
        }

        public void SetCredentials(string encodedCredentials)
        {
            base.Channel.SetCredentials(encodedCredentials);
        }

        public void CreateAdAccount(UserData user) {
            base.Channel.CreateAdAccount(user);
        }
        
        public string CreateMailbox(UserData user) {
            return base.Channel.CreateMailbox(user);
        }
        
        public MailboxDatabase[] GetMailboxDatabases() {
            return base.Channel.GetMailboxDatabases();
        }

        public PropertiesDataContainer[] EnumerateADProperties(string ipAddress, string username, string password)
        {
            return base.Channel.EnumerateADProperties(ipAddress, username, password);
        }

        public PropertiesDataContainer[] EnumerateMailboxProperties()
        {
            return base.Channel.EnumerateMailboxProperties();
        }

        public bool Ping()
        {
            return base.Channel.Ping();
        }

        public string GetVersion()
        {
            return base.Channel.GetVersion();
        }
    }
}
