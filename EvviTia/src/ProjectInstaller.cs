/*
 * Registers the EvviTia Windows service for install tools that look for RunInstaller(true); the
 * constructor builds a process installer and a service installer and adds both to Installers.
 */
using System.Configuration.Install;

namespace EvviTia
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        #region Private members

        private System.ServiceProcess.ServiceProcessInstaller process;
        private System.ServiceProcess.ServiceInstaller service;

        #endregion //Private members

        #region constructor

        public ProjectInstaller()
        {
            process = new System.ServiceProcess.ServiceProcessInstaller();
            process.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            service = new System.ServiceProcess.ServiceInstaller();
            service.ServiceName = "EvviTia";

            // The process installer supplies the LocalSystem account the service runs under.
            Installers.Add(process);
            Installers.Add(service);
        }
        #endregion // constructor
    }
}
