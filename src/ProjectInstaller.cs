using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Management;

namespace MideVio.Neo.AbortRequestProcessor
{
	/// <summary>
	/// Installer for the abort request processor service.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
        /// <summary>
        /// Service controller process installer
        /// </summary>
		private System.ServiceProcess.ServiceProcessInstaller AbortServiceProcessInstaller;
        /// <summary>
        /// Service installer
        /// </summary>
		private System.ServiceProcess.ServiceInstaller AbortServiceInstaller;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

        /// <summary>
        /// Stops and deletes an already installed service with the same name, then performs the installation.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // Any failure while removing the old service is only logged, and installation
            // continues regardless.
            try
            {
                // WMI lists every installed service to find one with this service's name; only the
                // first match is handled.
                ManagementClass wmi = new ManagementClass("Win32_Service");
                //Check if service exists
                foreach (ManagementObject svc in wmi.GetInstances())
                    if (svc["Name"].Equals(AbortServiceInstaller.ServiceName))
                    {
                        //Service already exists. Stopping and deleting to reinstall 
                        Context.LogMessage(String.Format("Service {0} already exists. Service will be stopped and deleted for reinstallation...", AbortServiceInstaller.ServiceName));
                        
                        ServiceController ctl = new ServiceController(AbortServiceInstaller.ServiceName);
                        //Stop service
                        if (ctl.CanStop)
                        {
                            ctl.Stop();
                            Context.LogMessage("Waiting for service to stop...");
                            // Waits at most 30 seconds. A service still running by then throws,
                            // which skips the delete and lands in the catch below.
                            ctl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                            Context.LogMessage("Service successfully stopped.");
                        }
                        //Delete the service
                        svc.InvokeMethod("InterrogateService", null);
                        // Win32_Service.Delete returns a status code instead of throwing; 0 means
                        // success, and the code is only logged.
                        Object result = svc.InvokeMethod("Delete", null);
                        Context.LogMessage(String.Format("Service deleted for reinstallation. Delete function result code is {0}.", result));
                        // Stops the scan once the matching service has been handled.
                        break;
                    }
            }
            catch (Exception ex)
            {
                //Exception while installing service
                Context.LogMessage(String.Format("Service {0} already exists. Error occurred trying to delete service for reinstallation. Error:{1}", AbortServiceInstaller.ServiceName, ex.ToString()));
            }

            base.Install (stateSaver);
        }


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.AbortServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.AbortServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // AbortServiceProcessInstaller
            // 
            this.AbortServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.AbortServiceProcessInstaller.Password = null;
            this.AbortServiceProcessInstaller.Username = null;
            // 
            // AbortServiceInstaller
            // 
            this.AbortServiceInstaller.ServiceName = "NeoAbortRequestProcessor";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.AbortServiceProcessInstaller,
            this.AbortServiceInstaller});
        }
		#endregion
	}
}
