using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DraviVex.Events
{
	/// <summary>
	/// Installer class for DraviVexSink to execute setup commands after Windows Installer Finishes.
	/// </summary>
	[RunInstaller(true), ComVisible(false)]
	public class Installer : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;

		public Installer()
		{
			// This call is required by the Designer.

			InitializeComponent();
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install( stateSaver );

			// retrieve installation path in registry
			// and call .NET Framework Registration Tool
			RegistryKey netFramework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false);
			string dotNetPath = netFramework.GetValue( "InstallRoot", Environment.GetEnvironmentVariable("WINDIR")+@"\Microsoft.NET\Framework" ).ToString();
			dotNetPath += @"v1.1.4322\";
			netFramework.Close();
			
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = dotNetPath + "regasm.exe";
			startInfo.Arguments = "DraviVex.Events.dll /codebase /tlb:DraviVex.Events.tlb";
			Process.Start( startInfo ).WaitForExit();

			// run smtpreg.vbs to register sink
			startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = "cscript.exe";
			startInfo.Arguments = "smtpreg.vbs /add 1 OnPostCategorize DraviVexPC \"DraviVex.Events.OnPostCategorize\" \"\"";
			Process.Start( startInfo ).WaitForExit();
		}

		public override void Commit(IDictionary stateSaver)
		{
			base.Commit( stateSaver );
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall( savedState );
			
			// run smtpreg.vbs to remove sink
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = "cscript.exe";
			startInfo.Arguments = "smtpreg.vbs /remove 1 OnPostCategorize DraviVexPC";
			Process.Start( startInfo ).WaitForExit();
			
			// retrieve installation path in registry
			// and call .NET Framework Registration Utility to unregister COM
			RegistryKey netFramework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false);
			string dotNetPath = netFramework.GetValue( "InstallRoot", Environment.GetEnvironmentVariable("WINDIR")+@"\Microsoft.NET\Framework" ).ToString();
			dotNetPath += @"v1.1.4322\";
			netFramework.Close();

			startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = dotNetPath + "regasm.exe";
			startInfo.Arguments = "/u DraviVex.Events.dll";
			Process.Start( startInfo ).WaitForExit();
			
			// issue iisreset command to stop and restart IIS
			// this is a temporary fix to allow services referencing us to terminate
			// so the file can be deleted
			startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = "iisreset.exe";
			Process.Start( startInfo ).WaitForExit();

			// delete tlb (must be done after iisreset!)
			try
			{
				System.IO.File.Delete( Context.Parameters["targetdir"] + @"\DraviVex.Events.tlb" );
			}
			catch{}
		}

		public override void Rollback(IDictionary stateSaver)
		{
			base.Rollback( stateSaver );
			
			// run smtpreg.vbs to remove sink
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = "cscript.exe";
			startInfo.Arguments = "smtpreg.vbs /remove 1 OnPostCategorize DraviVexPC";
			Process.Start( startInfo ).WaitForExit();
			
			// retrieve installation path in registry
			// and call .NET Framework Registration Utility to unregister COM
			RegistryKey netFramework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false);
			string dotNetPath = netFramework.GetValue( "InstallRoot", Environment.GetEnvironmentVariable("WINDIR")+@"\Microsoft.NET\Framework" ).ToString();
			dotNetPath += @"v1.1.4322\";
			netFramework.Close();

			startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = dotNetPath + "regasm.exe";
			startInfo.Arguments = "/u DraviVex.Events.dll";
			Process.Start( startInfo ).WaitForExit();
			
			// issue iisreset command to stop and restart IIS
			// this is a temporary fix to allow services referencing us to terminate
			// so the file can be deleted
			startInfo = new ProcessStartInfo();
			startInfo.WorkingDirectory = Context.Parameters["targetdir"];
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.FileName = "iisreset.exe";
			Process.Start( startInfo ).WaitForExit();

			// delete tlb (must be done after iisreset!)
			try
			{
				System.IO.File.Delete( Context.Parameters["targetdir"] + @"\DraviVex.Events.tlb" );
			}
			catch{}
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
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
