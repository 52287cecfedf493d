/*
 * Runs the EvviTia service class as a Windows service. Main hands the process to the service
 * control manager, OnStart opens a WCF ServiceHost for the EvviTia type, and OnStop closes it. No
 * base addresses are given, so the endpoints come from the application configuration.
 */
using Utils;
using DataObjects.Model;
using DataObjects;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using DalmeTro;
using DataControllers;
using System.Runtime.Serialization.Json;
using SparkPost;

namespace EvviTia
{
    public class DorriNorWindowsService : ServiceBase
    {
        /// <summary>
        /// Null whenever the service is stopped. OnStart closes any leftover host before creating a
        /// new one, so two hosts never listen at once.
        /// </summary>
        public ServiceHost serviceHost = null;
        public DorriNorWindowsService()
        {
            // Name the Windows Service
            ServiceName = "EvviTia";
        }

        public static void Main()
        {
            ServiceBase.Run(new DorriNorWindowsService());
        }

        // Start the Windows service.
        protected override void OnStart(string[] args)
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            // Create a ServiceHost for the EvviTia type.
            serviceHost = new ServiceHost(typeof(EvviTia));

            // Open the ServiceHostBase to create listeners and start 
            // listening for messages.
            serviceHost.Open();
        }

        // Stop the Windows service.
        protected override void OnStop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }
}
