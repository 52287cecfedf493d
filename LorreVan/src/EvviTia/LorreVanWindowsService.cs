/*
 * Runs the file monitor as a Windows service named LorreVanService. Main hands an instance to the
 * service runtime, and OnStart builds a FileMonitor whose timer then keeps polling on its own.
 */
using System.ServiceModel;
using LorreVan;

namespace EvviTia
{
    public class LorreVanWindowsService : System.ServiceProcess.ServiceBase
    {
        public ServiceHost serviceHost;

        public LorreVanWindowsService()
        {
            ServiceName = "LorreVanService";
        }

        public static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new LorreVanWindowsService());
        }

        // Start the Windows service.
        protected override void OnStart(string[] args)
        {
            FileMonitor monitor = new FileMonitor();
            monitor.WatchAndWait();
        }

        protected override void OnStop()
        {
        }
    }
}
