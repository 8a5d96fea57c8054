/*
 * Hosts the card-reading service as a Windows service and describes how it is installed. Main
 * hands one SCardReadService instance to ServiceBase.Run. The installer class registers the
 * service to start automatically under the LocalSystem account, using the same ServiceName that
 * SCardReadService gives itself.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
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
                new SCardReadService()
            };
            // Blocks and hands control to the service control manager, which then calls OnStart
            // and OnStop on the service.
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installer tooling find this class by reflection and run the two
    /// installers it adds.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        private System.ServiceProcess.ServiceProcessInstaller spiSCardReadService;
        private System.ServiceProcess.ServiceInstaller siSCardReadService;
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.spiSCardReadService = new System.ServiceProcess.ServiceProcessInstaller();
            this.siSCardReadService = new System.ServiceProcess.ServiceInstaller();
            this.spiSCardReadService.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.spiSCardReadService.Password = null;
            this.spiSCardReadService.Username = null;

            this.siSCardReadService.DisplayName = "SELRODEX GCC Read Service";
            this.siSCardReadService.ServiceName = "SCardReadService";
            this.siSCardReadService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.spiSCardReadService,
            this.siSCardReadService});
        }
    }
}
