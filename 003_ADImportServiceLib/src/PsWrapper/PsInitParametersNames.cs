/*
 * Supplies the key strings for the dictionary passed to executor Initialize, and each key equals
 * its property name. LocalPsExecutor requires SnapinName and reads DomainControllerName when
 * present.
 */
namespace ADImportServiceLib.PsWrapper
{
    public class PsInitParametersNames
    {
        public static string SnapinName { get { return "SnapinName"; } }
        public static string ExecutorType { get { return "ExecutorType"; } }
        public static string PsConsoleFile { get { return "PsConsoleFile"; } }
        public static string ServerInfo { get { return "ServerInfo"; } }
        public static string ExchangeVersion { get { return "ExchangeVersion"; } }
        public static string DomainControllerName { get { return "DomainControllerName"; } }
    }
}
