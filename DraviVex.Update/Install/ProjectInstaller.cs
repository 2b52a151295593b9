/*
 * Registers the update program as a Windows service that runs under the LocalSystem account and
 * starts automatically, then starts it as soon as installation completes. The installer tool finds
 * this class through RunInstaller(true) and runs the two child installers added in
 * InitializeComponent; Commit, Rollback and Uninstall only defer to the base class.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DraviVex.Update.Install
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;


		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			
			// The name must match the ServiceName set on serviceInstaller1 and in the service
			// itself, or the controller cannot find the service; Start comes only after
			// base.Install has registered it.
			using (ServiceController sc = new ServiceController("DraviVex Automatic Updates"))
			{
				sc.Start();
			}
		}

		public override void Commit(IDictionary savedState)
		{
			base.Commit (savedState);
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback (savedState);
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall (savedState);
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
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "DraviVex Automatic Updates";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					   this.serviceProcessInstaller1,
																					   this.serviceInstaller1});

		}
		#endregion
	}
}
