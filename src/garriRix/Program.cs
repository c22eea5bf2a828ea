using System.ServiceProcess;

namespace garriRix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new GarriRix()
            };
            // Blocks until the service stops; it only runs under the service manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
