/*
 * Entry point that passes one AdImportServiceHost to ServiceBase.Run, which blocks while the
 * service control manager drives it.
 */
using System.ServiceProcess;

namespace AdImportServiceHost
{
    static class Program
    {
        /// <summary>
        /// Main entry point.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new AdImportServiceHost() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
