/*
 * Registers the service for installation tools. RunInstaller marks this class for discovery, and
 * its two installers run the service under LocalSystem with the name LorreVanService.
 */
using System.ComponentModel;

namespace EvviTia
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller process;
        private System.ServiceProcess.ServiceInstaller service;

        public ProjectInstaller()
        {
            process = new System.ServiceProcess.ServiceProcessInstaller { Account = System.ServiceProcess.ServiceAccount.LocalSystem };
            // This name has to equal the ServiceName set in LorreVanWindowsService's constructor
            // so the installed entry refers to that service.
            service = new System.ServiceProcess.ServiceInstaller { ServiceName = "LorreVanService" };

            this.Installers.Add(process);
            this.Installers.Add(service);
        }
    }
}
