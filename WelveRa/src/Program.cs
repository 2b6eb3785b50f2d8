using System.ServiceProcess;

namespace WelveRa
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
                new WelveRa() 
            };
            // Blocks while the service runs; the service control manager is expected to start this
            // process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
