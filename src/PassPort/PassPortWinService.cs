/*
 * Registers and runs PassPort as a Windows service: the installer class, found by installation
 * tools through RunInstaller(true), records a manually started service that runs as LocalSystem,
 * and the service class passes start and stop requests to PortForwarder.Init and
 * PortForwarder.ShutDown.
 */
namespace PassPort {
    using System.Runtime.CompilerServices;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.ComponentModel;
    
    
    [RunInstaller(true)]
    public class PassPortInstaller : Installer {
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private System.ServiceProcess.ServiceProcessInstaller processInstaller;
        /// <summary>
        /// Both installers are built here. The flag becomes true only after every step succeeds, so
        /// the finally block disposes the half-built installer only when construction throws.
        /// </summary>
        public PassPortInstaller() {
            bool dispose = false;
            try {
            this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Manual;
            // Must equal the ServiceName set in InitializeComponent so that the installed entry
            // matches the running service.
            this.serviceInstaller.ServiceName = "PassPort";
            this.Installers.Add(this.serviceInstaller);
            this.Installers.Add(this.processInstaller);
            dispose = true;
            }
            finally {
            		if ((dispose == false)) {
            			Dispose(true);
            		}
            }
        }
    }
    
    public class PassPortWinService : ServiceBase {
        
        private System.ComponentModel.Container components;
        
        public PassPortWinService() {
            bool dispose = false;
            try {
            this.InitializeComponent();
            dispose = true;
            }
            finally {
            		if ((dispose == false)) {
            			Dispose(true);
            		}
            }
        }
        
        protected override void OnStart(string[] args) {
            PortForwarder.Init();
        }
        
        protected override void OnStop() {
            PortForwarder.ShutDown();
        }

        private void InitializeComponent() {
            this.CanPauseAndContinue = true;
            this.ServiceName = "PassPort";
        }
    }
}
