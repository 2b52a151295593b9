/*
 * Applies an update package to an installed DraviVex folder. Main takes the package folder from
 * the first argument, or else picks the newest timestamp-named folder under Updates, reads the
 * company and install path from the registry, and runs the package's pre scripts. It changes the
 * install only when the package's DraviVex.Core.dll has a higher assembly version than the
 * installed one. In that case it stops the update service, runs unregister.vbs and resets IIS,
 * then copies the core and applies the matching FromCore section of UpdateConfig.xml (file
 * removals, file copies with registration, registry values). It then runs the post scripts and
 * starts everything again, and the local stoppedPath tells the catch block whether services must
 * be restarted after a failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Xml;
using Microsoft.Win32;
using System.ServiceProcess;


namespace DraviVex.Update.Install
{
	class Updater
	{
		/// <summary>
		/// Always null between calls: LogToFile opens, writes and closes it within each call, so no
		/// writer stays open when Main returns or throws.
		/// </summary>
		private static StreamWriter streamWriter = null;

		/// <summary>
		/// With no argument and either no Updates folder or no matching package folder, it prints a
		/// message and returns without logging or touching the install.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			
			string currentDir	= Environment.CurrentDirectory;
			
			string updatePath	= "";

			if(args.Length>0){
				// A supplied path is used as given; whether it exists is checked later inside the
				// try.
				updatePath			= args[0];
			}

			// Checks if Update path was Specified
			// Try and find latest update directory
			else
			{
				
				DirectoryInfo updatesDir = new DirectoryInfo(currentDir + "\\Updates");

				if(updatesDir.Exists)
				{
					LogToFile("Finding Latest Update Package");
					DirectoryInfo[] packages =	updatesDir.GetDirectories();
					string lastUpdatePath	= null;
					DateTime lastPackageDate = DateTime.MinValue;
					// Keeps the folder whose name parses latest under ddMMMyyyyHHmm: two-digit
					// day, month abbreviation of the current culture (null provider), four-digit
					// year, hour and minute. The strict greater-than keeps the first of two
					// folders with the same stamp.
					foreach(DirectoryInfo packageFolder in packages)
					{	
						string dirName = packageFolder.Name;
						DateTime updateDate;
						// A folder not named as a package is passed over.
						if(DateTime.TryParseExact(dirName, "ddMMMyyyyHHmm", null, System.Globalization.DateTimeStyles.None, out updateDate) && updateDate>lastPackageDate)
						{
							lastPackageDate = updateDate;
							lastUpdatePath = packageFolder.FullName;
						}
					}
					if(lastUpdatePath==null)
					{
						Console.WriteLine("No Updates Available");
						return;
					}
					updatePath = lastUpdatePath;
				}
				else
				{
					Console.WriteLine("No Updates Available");
					return;
				}
			}


			// The install folder once the services are stopped for the update, so that an error
			// starts them again.
			string stoppedPath = null;

			try
			{
				
				
				
				// Check that the Package Path Exists
				DirectoryInfo updateFolder = new DirectoryInfo(updatePath);
				// A missing package folder ends the run before any registry read or service stop.
				if(!updateFolder.Exists)
				{
					LogToFile("Latest Version Already Installed");
					return;
				}

		
				// Find Registry Keys
				LogToFile("Read Required Values From Registry");
				RegistryKey regKey	= Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DraviVex",false);
				// Without the product key, the company is empty and the default install path is used.
				string company		= (regKey == null) ? "" : regKey.GetValue("Company","").ToString();
				string draviVexPath	= (regKey == null) ? "" : regKey.GetValue("InstallPath","").ToString();
				if(regKey != null){
					regKey.Close();
				}
			
				if(draviVexPath==""){
					draviVexPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\DraviVex";
				}
			
				regKey		= Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework",false);
				// The default is built from WINDIR, and the tool paths later are this root plus
				// v1.1.4322\ plus the exe name, so the root must end in a backslash. If the
				// .NETFramework key is absent, the call on null throws and the outer catch reports
				// it while stoppedPath is still null.
				string netInstallRoot	=  regKey.GetValue("InstallRoot",Environment.GetEnvironmentVariable("WINDIR") + @"\Microsoft.NET\Framework\").ToString();
				netInstallRoot	= netInstallRoot + "v1.1.4322\\";
				regKey.Close();


				LogToFile("Company:" + company);
				LogToFile("InstallPath:" + draviVexPath);
				LogToFile(".NET Framework:" + netInstallRoot);

				

				LogToFile("Installing Update Package: " + updateFolder.FullName);

				// Execute Pre Install Scripts
				DirectoryInfo scriptDir = new DirectoryInfo(updateFolder.FullName + "\\Scripts");
				// Pre scripts run before the version check, so they run even when the package
				// turns out not to be newer. Files are taken one at a time in the order GetFiles
				// returns, with the install folder as working directory, and exit codes are only
				// logged.
				if(scriptDir.Exists)
				{
					FileInfo [] preScripts = scriptDir.GetFiles();
					foreach(FileInfo script in preScripts)
					{
						if(script.Name.ToLower().StartsWith("pre"))
						{
							System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
							psi.WorkingDirectory = draviVexPath;
							psi.CreateNoWindow	= true;
							psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
							psi.FileName		= "cscript.exe";
							psi.Arguments		= "\"" + script.FullName + "\"";
					
					
						
							LogToFile("Executing PreScript: " + script.Name);

							Process proc = Process.Start(psi);

							proc.WaitForExit();

							LogToFile("PreScript Exit Code: " + proc.ExitCode.ToString());
						}
					}
				}





				string updateVersion = "";

				FileInfo coreUpdateFile = new FileInfo(updateFolder + "\\DraviVex.Core.dll");
				AssemblyName newCoreAssemblyInfo = null;
				// Any failure reading the package core's assembly name, a missing file included,
				// becomes one generic exception for the outer catch.
				try
				{
					newCoreAssemblyInfo = AssemblyName.GetAssemblyName(coreUpdateFile.FullName);
				}
				catch
				{
					throw new Exception("CORE UPDATE NOT FOUND");
				}


				updateVersion = newCoreAssemblyInfo.Version.ToString();
				LogToFile("New Core Version:" + updateVersion);

				// This version is read before the copy below, and every FromVersion attribute is
				// compared with it.
				AssemblyName currentCoreAssemblyInfo = AssemblyName.GetAssemblyName(draviVexPath + "\\DraviVex.Core.dll");
				
				string currentVersion = currentCoreAssemblyInfo.Version.ToString();
				LogToFile("Old Core Version:" + currentVersion);

				// Check if New Version is Newer than the Original Version
				if(newCoreAssemblyInfo.Version>currentCoreAssemblyInfo.Version)
				{

					StopUpdateService();
					
					StopSink(draviVexPath);
					// Set only after both stop calls return; if either throws, the catch sees null
					// and starts nothing.
					stoppedPath = draviVexPath;

					// Copy New Core into Directory

					// Copy Core into DraviVex Folder
					LogToFile("COPY CORE");
					FileInfo oldCore = new FileInfo(draviVexPath + "\\DraviVex.Core.dll");
					try
					{
						// A failed delete is ignored, because the overwriting Copy below either
						// replaces the file or throws into the outer catch. Once copied, the new
						// core stays in place even if a later step fails.
						oldCore.Delete();
					}
					catch
					{
						
					}
					File.Copy(updateFolder + "\\DraviVex.Core.dll", draviVexPath + "\\DraviVex.Core.dll", true);
				




					LogToFile("Read Update Config XML");
					FileInfo config = new FileInfo(updateFolder + "\\UpdateConfig.xml");
					
					
					if(config.Exists){
						
					
						// Create Config File Document
						XmlDocument xmlConfig = new XmlDocument();
						// The new core version and the registry company are put into the XPath as
						// literals. The first FromCore whose ToVersion equals that version and
						// whose OnlyCompany is absent, empty or equal to the company is used, and
						// the empty substitute element makes every SelectNodes below return no
						// nodes.
						xmlConfig.Load(updateFolder + "\\UpdateConfig.xml");
						LogToFile("Config File Loaded");

						// A config without an entry for this version and company has nothing to apply.
						XmlElement FromCoreNode		= (XmlElement) (xmlConfig.DocumentElement.SelectSingleNode("//FromCore[@ToVersion='"+updateVersion+"' and (not(@OnlyCompany) or @OnlyCompany = '' or @OnlyCompany = '"+company+"')]") ?? xmlConfig.CreateElement("FromCore"));

								// Remove Files
						XmlNodeList fileNodes = FromCoreNode.SelectNodes("RemoveFile");
					

						
						foreach (XmlElement removeFileEle in fileNodes)
						{
							

							string attribFromVersion = removeFileEle.GetAttribute("FromVersion");
							bool useCoreFile = false;
							if(attribFromVersion!=null && attribFromVersion!="")
							{
								Version fromVersion = new Version(attribFromVersion);
								if(currentCoreAssemblyInfo.Version>=fromVersion)
								{
									useCoreFile = true;
								}
							}
							else
							{
								useCoreFile = true;
							}
							if(useCoreFile)
							{

								// Delete File
								FileInfo removeFile = new FileInfo(draviVexPath + "\\" + removeFileEle.GetAttribute("Name"));
								LogToFile("Deleting File: " + removeFile.FullName);
								// Missing files are skipped silently; a failed delete is logged
								// and the loop goes on.
								if(removeFile.Exists){
									try
									{
										removeFile.Delete();
									}
									catch{
										LogToFile("CANNOT Delete File: " + removeFile.FullName);
									}
								}

							}

						}
							


						fileNodes = FromCoreNode.SelectNodes("File");
						foreach (XmlElement fileEle in fileNodes)
						{
									
							string attribFromVersion = fileEle.GetAttribute("FromVersion");
							string attribFileType = fileEle.GetAttribute("Type");
							string attribDestination = fileEle.GetAttribute("Destination");

							// Destination defaults to the install folder; any other value must be
							// an Environment.SpecialFolder member name.
							if(attribDestination==null || attribDestination=="")
							{
								attribDestination = "DraviVex";
							}

							bool useCoreFile = false;
							// Same version rule as for removals, and likewise an unparsable
							// FromVersion escapes to the outer catch, since it is parsed outside
							// the per-file try.
							if(attribFromVersion!=null && attribFromVersion!="")
							{
								Version fromVersion = new Version(attribFromVersion);
								if(currentCoreAssemblyInfo.Version>=fromVersion)
								{
									useCoreFile = true;
								}
							}
							else
							{
								useCoreFile = true;
							}
							if(useCoreFile)
							{
								
									




								// Copy Files
								try{
									string destinationDir = "";
									if(attribDestination=="DraviVex")
									{
										destinationDir = draviVexPath;
									}
									else
									{
										// Enum.Parse is case-sensitive here, so an unknown name
										// throws before the copy and lands in the per-file catch
										// below.
										destinationDir = Environment.GetFolderPath((Environment.SpecialFolder) Enum.Parse(typeof(Environment.SpecialFolder), attribDestination));
									}
									// Source and target use the same file name, and any existing
									// file is overwritten.
									File.Copy(updateFolder + "\\" + fileEle.GetAttribute("Name"), destinationDir + "\\" + fileEle.GetAttribute("Name"), true);
								
										
									// Type is empty when the attribute is absent, so such files
									// are only copied. The registration tools run against the
									// folder the file was copied into.
									switch(attribFileType.ToLower()){
										case "com":
											LogToFile("Execute regsvr32 for " + fileEle.GetAttribute("Name"));
											RegisterCom(destinationDir + "\\" + fileEle.GetAttribute("Name"));
											break;
										case "regasm":
											LogToFile("Executing RegAsm for " + fileEle.GetAttribute("Name"));
											RegisterComNet(netInstallRoot, destinationDir, fileEle.GetAttribute("Name"));
											break;
										case "gac":
											LogToFile("Updating GAC for " + fileEle.GetAttribute("Name"));
											RegisterGAC(netInstallRoot, destinationDir, fileEle.GetAttribute("Name"));
											break;
										case "service":
											LogToFile("Installing .NET Windows Service for " + fileEle.GetAttribute("Name"));
											InstallUtil(netInstallRoot, destinationDir, fileEle.GetAttribute("Name"));
											break;
										default:
											break;
											
									}
								}
								catch(Exception copyError)
								{
									// Per-file errors are logged and the remaining files are still
									// processed.
									LogToFile("File Install Error:" + copyError.Message);
									LogToFile("Could NOT Install File:" + fileEle.GetAttribute("Name"));
								}
							}
						}

							


						// CreateSubKey opens the product key for writing and creates it when
						// absent.
						regKey		= Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DraviVex");
						
						// Check For New Keys
						XmlNodeList regKeyNodes = FromCoreNode.SelectNodes("RegisteryKeys/Key");
						foreach (XmlElement regKeyNode in regKeyNodes)
						{
							string keyName = regKeyNode.GetAttribute("Name");
							try
							{


								string keyValue = regKeyNode.GetAttribute("Value");
								bool forceOverride = false;
								
								// Override accepts what Convert.ToBoolean accepts, such as true or
								// false in any case; anything else throws and is logged by the
								// catch. Without override, a value is written only when the
								// existing one is missing or empty, so installed settings are
								// kept.
								if(regKeyNode.GetAttribute("Override")!=""){
									forceOverride = Convert.ToBoolean(regKeyNode.GetAttribute("Override"));
								}

								if(forceOverride || (!forceOverride && (regKey.GetValue(keyName)==null || regKey.GetValue(keyName).ToString()=="")))
								{
									regKey.SetValue(keyName, keyValue);
								}
							}
							catch(Exception)
							{
								LogToFile("Could not set Registery Value " + keyName);
							}
						}

						// Check For Removed Keys
						regKeyNodes = FromCoreNode.SelectNodes("RegisteryKeys/RemoveKey");
						foreach (XmlElement regKeyNode in regKeyNodes)
						{
							string keyName = regKeyNode.GetAttribute("Name");
							try
							{
								// DeleteValue throws when the value does not exist; that is logged
								// and the next name is tried.
								regKey.DeleteValue(keyName);
							}
							catch(Exception)
							{
								LogToFile("Could not remove Registery Value " + keyName);
							}
										
						}

						regKey.Close();

					}
					else
					{
						LogToFile("No Config File Defined");
					}
							
				

					LogToFile("No Config File Defined");
					// Execute Post Install Scripts
					if(scriptDir.Exists)
					{
						// Post scripts follow the same rules as the pre scripts and run while the
						// services are still stopped.
						FileInfo [] postScripts = scriptDir.GetFiles();
						foreach(FileInfo script in postScripts)
						{
							if(script.Name.ToLower().StartsWith("post"))
							{
								System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
								psi.WorkingDirectory = draviVexPath;
								psi.CreateNoWindow	= true;
								psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
								psi.FileName		= "cscript.exe";
								psi.Arguments		= "\"" + script.FullName + "\"";
					
					
						
								LogToFile("Executing PostScript: " + script.Name);

								Process proc = Process.Start(psi);

								proc.WaitForExit();

								LogToFile("PreScript Exit Code: " + proc.ExitCode.ToString());
							}
						}
					}

					// Cleared before restarting, so the catch does not start the services a second
					// time if starting throws.
					stoppedPath = null;

					StartUpdateService();

					StartSink(draviVexPath);



	



				}	
				else
				{
					Console.WriteLine("Package Path not Found");
					return;
				
				}
				

				
			}
			catch(Exception exc)
			{

				// Errors go to the console only, not to the log file, and Main returns normally in
				// every case.
				Console.WriteLine("Error Occured:" + exc.Message);

				if(stoppedPath != null)
				{
					StartUpdateService();

					StartSink(stoppedPath);
				}

				return;
			}
		}

		/// <summary>
		/// Appends one timestamped line to DraviVexPackageUpdate.log in the current directory and
		/// echoes the text to the console. The file is opened and closed on every call, so each
		/// line is on disk even if the process ends right after.
		/// </summary>
		static void LogToFile(string data)
		{
			
			string LogFile = Environment.CurrentDirectory + "\\DraviVexPackageUpdate.log";
	
			if(streamWriter!=null){
				streamWriter.Close();
				streamWriter = null;
			}

			// Create New File
			streamWriter = File.AppendText(LogFile);

			streamWriter.WriteLine(DateTime.Now.ToString() + " - " + data);
			streamWriter.Flush();
			Console.WriteLine(data);

			streamWriter.Close();
			streamWriter = null;
			
		}

		/// <summary>
		/// Tries up to three times to stop the service and wait up to 30 seconds for Stopped,
		/// logging each failure before retrying. If all three tries fail, it returns normally and
		/// the update goes on.
		/// </summary>
		static void StopUpdateService()
		{
			
			ServiceController draviVexAu = new ServiceController("DraviVex Automatic Updates");
			if(draviVexAu!=null)
			{
				for(int i=1;i<4;i++){
					try
					{
						draviVexAu.Stop();
						// Files are replaced only once the service has let go of them.
						draviVexAu.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
					}
					catch(Exception exc)
					{
						LogToFile("Error Stopping DraviVex Automatic Updates Service:" + exc.Message + " - (" + i + " TRY of 3)");
						continue;
					}
					break;
				}
				
			}else{
				LogToFile("Critical Error: Could Not Find Update Service");
			}

		}

		/// <summary>
		/// Makes up to three start attempts. Unlike the stop, it does not wait for Running, and it
		/// returns normally whether or not a start succeeded.
		/// </summary>
		static void StartUpdateService()
		{
			
			
			ServiceController draviVexAu = new ServiceController("DraviVex Automatic Updates");
			if(draviVexAu!=null)
			{
				for(int i=1;i<4;i++){
					try
					{
						draviVexAu.Start();
					}
					catch(Exception exc)
					{
						LogToFile("Error Starting DraviVex Automatic Updates Service:" + exc.Message + " - (" + i + " TRY of 3)");
						continue;
					}
					break;
				}
			}
			else
			{
				LogToFile("Critical Error: Could Not Find Update Service");
			}

		}


		/// <summary>
		/// Runs unregister.vbs from the install folder and waits for it, then resets IIS; the exit
		/// code is only logged.
		/// </summary>
		static void StopSink(string draviVexPath)
		{

			// Execute unregister.vbs in DraviVex Dir
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.WorkingDirectory = draviVexPath;
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= "cscript.exe";
			psi.Arguments		= "unregister.vbs";

			LogToFile("Unregistering DraviVex: unregister.vbs");
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("Unregister Script Exit Code: " + proc.ExitCode.ToString());

			ResetIIS();


		}

		/// <summary>
		/// Counterpart of StopSink: runs register.vbs from the install folder, followed by another
		/// IIS reset.
		/// </summary>
		static void StartSink(string draviVexPath)
		{

			// Execute register.vbs in DraviVex Dir
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.WorkingDirectory = draviVexPath;
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= "cscript.exe";
			psi.Arguments		= "register.vbs";

			LogToFile("Unregistering DraviVex: register.vbs");
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("Register Script Exit Code: " + proc.ExitCode.ToString());

			ResetIIS();


		}

		/// <summary>
		/// Runs iisreset.exe with no arguments and blocks until it exits.
		/// </summary>
		static void ResetIIS()
		{

			// Execute iis reset
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= "iisreset.exe";
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("IIS Reset Exit Code: " + proc.ExitCode.ToString());

		}

		/// <summary>
		/// Runs gacutil from the .NET root with /if, which installs the assembly into the global
		/// assembly cache and forces reinstallation; the file name is resolved against workingDir.
		/// </summary>
		static void RegisterGAC(string installRoot, string workingDir, string assembly)
		{

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.WorkingDirectory = workingDir;
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= installRoot + "gacutil.exe";
			psi.Arguments		= "/if \"" + assembly + "\"";
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("GACUTIL Exit Code: " + proc.ExitCode.ToString());

		}


		/// <summary>
		/// Runs installutil on the file in workingDir, which executes the installer components the
		/// assembly contains, such as a Windows service installer.
		/// </summary>
		static void InstallUtil(string installRoot, string workingDir, string assembly)
		{

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.WorkingDirectory = workingDir;
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= installRoot + "installutil.exe";
			psi.Arguments		= "\"" + assembly + "\"";
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("InstallUtil Exit Code: " + proc.ExitCode.ToString());

		}

		/// <summary>
		/// Runs regasm with /codebase, so the COM registration records the file's location in
		/// workingDir.
		/// </summary>
		static void RegisterComNet(string installRoot, string workingDir, string assembly)
		{

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.WorkingDirectory = workingDir;
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= installRoot + "regasm.exe";
			psi.Arguments		= "\"" + assembly + "\" /codebase";
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("RegAsm Exit Code: " + proc.ExitCode.ToString());

		}

		/// <summary>
		/// Receives the full path of the copied file, so no working directory is set.
		/// </summary>
		static void RegisterCom(string file)
		{

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			psi.CreateNoWindow	= true;
			psi.WindowStyle		= System.Diagnostics.ProcessWindowStyle.Hidden;
			psi.FileName		= "regsvr32.exe";
			psi.Arguments		= "\"" + file + "\"";
			
			Process proc = Process.Start(psi);

			proc.WaitForExit();

			LogToFile("RegSvr32 Exit Code: " + proc.ExitCode.ToString());

		}

	}
}
