using System.ServiceModel;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// Mono finds the contract named in a client endpoint's config by scanning the types of every
    /// loaded assembly, and the tool's assembly can't be scanned here (its WPF types don't load).
    /// This interface carries the tool's contract name in the test assembly, which Mono scans
    /// first; the client itself still uses the tool's own contract type.
    /// </summary>
    [ServiceContract(ConfigurationName = "AdImportService.IAdImportService")]
    internal interface IToolContractName
    {
    }
}
