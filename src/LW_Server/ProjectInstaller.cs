/*
 * Registers the service named BTD200 with the Windows install tooling, which finds this installer
 * through the RunInstaller attribute.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;


namespace LW_Server
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code


        /// <summary>
        /// The service runs as LocalSystem, so no account name or password is needed; both
        /// installers go into Installers so they run together.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.Description = "BTD-200 User interface server";
            serviceInstaller1.DisplayName = "BTD-200 User interface server";
            serviceInstaller1.ServiceName = "BTD200";
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
        #endregion
    }
}
