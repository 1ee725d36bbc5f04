using System.ServiceProcess;

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        internal static void Main()
        {
            // Constructing the service already closes sessions, empties the folder and parses the
            // XML, before Run connects to the service control manager.
            ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new EventCollectorService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
