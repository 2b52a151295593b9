/*
 * Runs as a Windows service that, once at startup and then every hour, asks a web data service
 * whether updated program assemblies exist, downloads them into a timestamped folder and launches
 * a separate installer on that folder. A timer and a startup thread both enter timer_Elapsed,
 * whose updating flag skips a call made while a check is running before it calls CheckUpdates.
 * CheckUpdates decides whether to update, compares local assembly versions with the server,
 * fetches files through GetFile, applies the downloaded UpdateConfig.xml to add files and write
 * scripts, and may prompt the user. Failures are logged to a file and reported to the server.
 */
using System;
using MAPI.NET;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;

using DraviVex.Core.Data;

namespace DraviVex.Update
{
	public class UpdateService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Every step of a check is appended to this log file, including exception messages and
		/// stack traces.
		/// </summary>
		private DebugLogger logger = new DebugLogger("DraviVexUpdate.log");

		private System.Timers.Timer timer;
		/// <summary>
		/// Set for the duration of a check so that a tick arriving while the previous check still
		/// runs returns without starting another, for instance while a prompt waits for an answer.
		/// </summary>
		bool updating = false;

		public UpdateService()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new UpdateService() };

			// Hands the single service instance to the service control manager; this call returns
			// only when the service stops.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "DraviVex Automatic Updates";
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			logger.LogToFile("------------------------------------------");
			logger.LogToFile("DraviVex Automatic Updates Service Started");
			logger.LogToFile("------------------------------------------");

			// 1000 ms * 60 * 60 = 3,600,000 ms; AutoReset repeats the tick each hour until OnStop
			// stops the timer.
			this.timer = new System.Timers.Timer(1000 * 60 * 60); // hourly
			this.timer.AutoReset = true;

			this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
			this.timer.Start();

			logger.LogToFile("Timer Initialized");
			// The first check runs beside the start, so that a slow data service or an update prompt
			// does not keep the service from starting.
			System.Threading.Thread check = new System.Threading.Thread(delegate()
			{
				try
				{
					// timer_Elapsed never reads its event arguments, so null is passed; any
					// exception escaping the check is caught and logged here.
					this.timer_Elapsed(this, null);
				}
				catch (Exception Ex)
				{
					logger.LogToFile("Error While Checking For Updates:\r\n" + Ex.Message + "\r\nStack Trace:" + Ex.StackTrace);
				}
			});
			// As a background thread it does not keep the process alive after the service stops.
			check.IsBackground = true;
			check.Start();
		}
 
		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			// Stopping the timer prevents further ticks; a check already in progress is not waited
			// for.
			this.timer.Stop();
			this.timer = null;
	
			logger.LogToFile("------------------------------------------");
			logger.LogToFile("DraviVex Automatic Updates Service Stoped");
			logger.LogToFile("------------------------------------------");
		}


		private void CheckUpdates()
		{
			// The whole check, including reloading the settings, runs under a lock on the shared
			// settings object, so other code locking the same object waits; reloading on each run
			// picks up changed settings without restarting the service.
			lock (LocalData.Current)
			{
				LocalData.Current.LoadSettings();

				logger.LogToFile("Timer Fired or Service Start: Checking For Updates");

				//Find the local .Net path
				Microsoft.Win32.RegistryKey key =  Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
				string dotNetPath = (string)key.GetValue("InstallRoot", System.Environment.GetEnvironmentVariable("WINDIR") + @"\Microsoft.NET\Framework");
				dotNetPath += "v1.1.4322\\";
				key.Close();
				logger.LogToFile("<-- Update Check " + DateTime.Now.ToString() + " -->");
				logger.LogToFile(Convert.ToInt32(Math.Floor(DateTime.Now.TimeOfDay.TotalHours)).ToString() + " == " + LocalData.SessionSettings.updateHour);

				bool forcedUpdate = false;
				bool forced = false;

				// An updateHour outside 0 to 23 updates on every check, an hour equal to the
				// current one updates without asking the server, and any other hour asks the
				// server. Example: at 14:37 TotalHours is about 14.6, floored to 14, so updateHour
				// 14 triggers an update.
				if (LocalData.SessionSettings.updateHour > 23 || LocalData.SessionSettings.updateHour < 0)
				{
					forcedUpdate = true;
				}
				else if (Convert.ToInt32(Math.Floor(DateTime.Now.TimeOfDay.TotalHours)) == LocalData.SessionSettings.updateHour)
				{
					forcedUpdate = true;
				}
				else
				{
					WebDataConnection dataConnection = new WebDataConnection(LocalData.SessionSettings.dataWS);
					// wsTimeout is given in minutes and converted to milliseconds: 2 becomes
					// 120000.
					dataConnection.Timeout = LocalData.SessionSettings.wsTimeout*60000;
					try
					{
						// forcedUpdate decides whether this run updates at all, while forced
						// suppresses the user prompts below; on the two hour-based paths forced
						// stays false, so prompts follow updateSetting.
						forcedUpdate = dataConnection.ForceUpdate(LocalData.SessionSettings.company, LocalData.SessionSettings.password);
						forced = dataConnection.ForceUpdate(LocalData.SessionSettings.company, LocalData.SessionSettings.password);
						
					}
					finally
					{
						dataConnection.Dispose();
					}
				}


				if (forcedUpdate)
				{ 
					logger.LogToFile("------------------------------------");
					logger.LogToFile("UPDATE NOW (Is forced:" + forced + ")");
					logger.LogToFile("------------------------------------");
				
					WebDataConnection dataConnection = new WebDataConnection(LocalData.SessionSettings.dataWS);
					dataConnection.Timeout = LocalData.SessionSettings.wsTimeout*60000;
					try
					{
						FileInfo core = new FileInfo(LocalData.SessionSettings.installPath + "\\DraviVex.Core.dll");
						
						if (core.Exists)
						{
							AssemblyName coreInstalled = AssemblyName.GetAssemblyName(core.FullName);
							string coreInstalledVersion = coreInstalled.Version.ToString();

							logger.LogToFile("Current DraviVex.Core Version is:" + coreInstalledVersion);
							
							// The server compares the installed core version with its own; the
							// other assemblies are checked only when it reports a core update.
							bool updateAvailable = dataConnection.UpdateAvailable(LocalData.SessionSettings.company, LocalData.SessionSettings.password, "DraviVex.Core.dll", coreInstalledVersion);

							if (updateAvailable)
							{
								logger.LogToFile("------------ UPDATE AVAILABLE ------------");
								logger.LogToFile("Action Setting is: " + LocalData.SessionSettings.updateSetting.ToString());
								logger.LogToFile("------------ UPDATE AVAILABLE ------------");
								bool doNotUpdate = false;

								// A forced update skips this prompt; otherwise only the Notify
								// setting asks before downloading, and any answer other than Yes
								// ends this run.
								if (!forced)
								{
									if (LocalData.SessionSettings.updateSetting == UpdateSettings.Notify)
									{
										DialogResult result = MessageBox.Show("DraviVex Version Update Required,"
											+ "\r\nPlease update as soon as possible to avoid DraviVex from failing to function correctly." 
											+ "\r\nDo you wish to download and install now?", 
											"DraviVex Core Update Available", 
											MessageBoxButtons.YesNo, 
											MessageBoxIcon.Error,
											MessageBoxDefaultButton.Button1,
											MessageBoxOptions.ServiceNotification);

										if (result == DialogResult.Yes)
										{
											logger.LogToFile("User Agreed to Download: Result is:" + result.ToString());
										}
										else
										{
											doNotUpdate = true;
										}
									}
								}
								
								if (!doNotUpdate)
								{
									// The folder is named by day, month abbreviation, year, hour
									// and minute; a second run in the same minute reuses it, and
									// GetFile overwrites files already there.
									string baseLoc = LocalData.SessionSettings.installPath + @"\Updates\" + DateTime.Now.ToString("ddMMMyyyyHHmm");
									logger.LogToFile("------------ GET CONFIG ------------");
									this.GetFile(dataConnection, "UpdateConfig.xml", baseLoc + @"\UpdateConfig.xml");

									logger.LogToFile("------------ GET CORE UPDATE ------------");
									this.GetFile(dataConnection, "DraviVex.Core.dll", baseLoc + @"\DraviVex.Core.dll");

									AssemblyName updatedAssembly = null;
									try
									{
										// A missing or unreadable downloaded core throws here; the
										// new exception reaches the outer catch, which logs and
										// reports it and ends the run before anything is
										// installed.
										updatedAssembly = AssemblyName.GetAssemblyName(baseLoc + @"\DraviVex.Core.dll");
									}
									catch
									{
										throw new Exception("Could not download CORE UPDATE");
									}

									// The downloaded core's version selects which FromCore section
									// of UpdateConfig.xml applies.
									string coreVersion = updatedAssembly.Version.ToString();

									DirectoryInfo directory = new DirectoryInfo(LocalData.SessionSettings.installPath);
									ArrayList fileList = new ArrayList(directory.GetFiles("*.dll"));
									fileList.AddRange(directory.GetFiles("*.exe"));
									FileInfo[] files = (FileInfo[])fileList.ToArray(typeof(FileInfo));

									// Every .dll and .exe in the install folder that reads as an
									// assembly is offered to the server with its version; files
									// that are not assemblies throw in GetAssemblyName and are
									// skipped.
									foreach(FileInfo file in files)
									{
										AssemblyName assembly = null;
										try
										{
											assembly = AssemblyName.GetAssemblyName(file.FullName);
										}
										catch
										{
										}
										if (assembly != null)
										{
											logger.LogToFile("------------ CHECK UPDATE FOR " + file.Name + " ------------");
											updateAvailable = dataConnection.UpdateAvailable(LocalData.SessionSettings.company, LocalData.SessionSettings.password, file.Name, assembly.Version.ToString());
											if (updateAvailable)
											{
												logger.LogToFile("------------ UPDATE AVAILABLE FOR " + file.Name + " GET IT ------------");
												this.GetFile(dataConnection, file.Name, baseLoc + @"\" + file.Name);
											}
										}
									}

									FileInfo updateconfig = new FileInfo(baseLoc + @"\UpdateConfig.xml");
									if (updateconfig.Exists)
									{
										try
										{
											XmlDocument document = new XmlDocument();
											document.Load(baseLoc + @"\UpdateConfig.xml");
											XmlElement root = document.DocumentElement;
											// Selects the first FromCore element whose ToVersion
											// equals the downloaded core version and whose
											// OnlyCompany is absent, empty or this company. If
											// none matches, foundVersion is null and the next call
											// throws into the catch below, so no extra files or
											// scripts are prepared, but the installer is still
											// launched.
											XmlElement foundVersion = (XmlElement)root.SelectSingleNode("//FromCore[@ToVersion='"+coreVersion+"' and (not(@OnlyCompany) or @OnlyCompany = '' or @OnlyCompany = '"+LocalData.SessionSettings.company+"')]");
											XmlNodeList addFiles = foundVersion.SelectNodes("File");
								
											foreach(XmlElement file in addFiles)
											{
												string fileName = file.GetAttribute("Name");
												// GetFullPath resolves ".." parts, so a Name such as
												// ..\x.dll lands outside baseLoc and is skipped.
												if (!IsWithinFolder(baseLoc, baseLoc + @"\" + fileName))
												{
													logger.LogToFile("Skipping update file outside the update folder: " + fileName);
													continue;
												}
												// Files already downloaded as updated assemblies
												// above are not fetched again.
												if (!File.Exists(baseLoc + @"\" + fileName))
												{
													string version = file.GetAttribute("FromVersion");
													bool allow = false;
											
													if (version != null && version != "")
													{
														Version vers = new Version(version);
														if (coreInstalled.Version >= vers)
														{ 
															allow = true; 
														}
													}
													else
													{
														allow = true;
													}

													if (allow)
													{ 
														this.GetFile(dataConnection, fileName, baseLoc + @"\" + fileName);
													}
												}
											}

											// Scripts
											DirectoryInfo scripts = new DirectoryInfo(baseLoc + @"\Scripts");
											if (!scripts.Exists)
											{ 
												scripts.Create();
											}

											XmlNodeList execScripts = foundVersion.SelectNodes("ExecScript");
											int scriptCount = 0;
											foreach(XmlElement scriptElement in execScripts)
											{
												string version = scriptElement.GetAttribute("FromVersion");
												string scriptType = scriptElement.GetAttribute("Type");
												string scriptPre = scriptElement.GetAttribute("PreInstall");

												bool pre = false;
												// Type defaults to vbs and becomes the file
												// extension; PreInstall of true in any case, or 1,
												// gives the file the Pre_ prefix, otherwise Post_.
												if (scriptType == null || scriptType == "")
													scriptType = "vbs";
												if (scriptPre.ToLower() == "true" || scriptPre == "1")
												{
													pre = true;
												}
												bool allow = false;
											
												if (version != null && version != "")
												{
													Version vers = new Version(version);
													if (coreInstalled.Version >= vers)
													{ 
														allow = true; 
													}
												}
												else
												{
													allow = true;
												}

												if (allow)
												{
													// The counter is shared by both prefixes and
													// advances only when a script is written, so allowed
													// scripts marked pre, post, pre become
													// Pre_UScript0.vbs, Post_UScript1.vbs and
													// Pre_UScript2.vbs.
													FileInfo scriptFile = new FileInfo(scripts.FullName + @"\" + (pre ? "Pre_" : "Post_") + "UScript"+scriptCount + "." + scriptType);
													// Because Type is part of the file name, a Type
													// containing separators or ".." could move the file;
													// it is written only if its full path lies directly
													// in the Scripts folder, not outside it or in a
													// subfolder.
													if (!IsWithinFolder(scripts.FullName, scriptFile.FullName) || scriptFile.DirectoryName.TrimEnd(Path.DirectorySeparatorChar).ToLower() != scripts.FullName.TrimEnd(Path.DirectorySeparatorChar).ToLower())
													{
														logger.LogToFile("Skipping script with invalid type: " + scriptType);
														continue;
													}
													StreamWriter scriptStream = scriptFile.CreateText();
													scriptStream.Write(scriptElement.InnerText);
													scriptStream.Close();
													scriptCount++;
												}
											}

										}
										catch (Exception Ex)
										{
											// Failures while applying the config are logged and
											// reported to the server but do not stop the installer
											// from being launched below; a failure while reporting
											// is ignored.
											logger.LogToFile("Error While Running Update Config:\r\n" + Ex.Message + "\r\nStack Trace:" + Ex.StackTrace);
											try
											{ 
												dataConnection.UpdateError(LocalData.SessionSettings.company, LocalData.SessionSettings.password, "Update Config Exec Error:" + Ex.Message + "\r\nStack Trace:" + Ex.StackTrace);
											}
											catch
											{
											}
										}
									}


									// The installer starts in the install folder with the quoted
									// update folder as its only argument, so a path with spaces
									// arrives as one argument.
									ProcessStartInfo pi = new ProcessStartInfo();
									pi.WorkingDirectory = LocalData.SessionSettings.installPath;
									pi.CreateNoWindow = true;
									pi.WindowStyle = ProcessWindowStyle.Hidden;
									pi.FileName = "DraviVex.Update.Install.exe";
									pi.Arguments = "\"" + baseLoc + "\"";

									logger.LogToFile("--------------------------------------------");
									logger.LogToFile("EXECUTING UPDATE INSTALLER FOR:" + baseLoc);
									logger.LogToFile("--------------------------------------------");
								
									// Forced and Automatic runs start the installer without
									// asking; otherwise the user is asked, and on No the
									// downloaded folder stays in place for a manual install.
									if (!forced)
									{
										if (LocalData.SessionSettings.updateSetting != UpdateSettings.Automatic)
										{
											DialogResult result = MessageBox.Show("DraviVex Version Update Required,"
												+ "\r\nUpdates have been downloaded and are ready to install." 
												+ "\r\nDo you wish to install now?", 
												"DraviVex Core Update Available", 
												MessageBoxButtons.YesNo, 
												MessageBoxIcon.Error,
												MessageBoxDefaultButton.Button1,
												MessageBoxOptions.ServiceNotification);

											if (result == DialogResult.Yes)
											{
												logger.LogToFile("User Agreed to Install: Result is:" + result.ToString());
												Process.Start(pi);
											}
											else
											{
												logger.LogToFile("User Result is:" + result.ToString());
												MessageBox.Show("To update manually from the latest downloaded package,"
												+ "\r\nPlease run DraviVex.Update.Install.exe in the DraviVex directory?", 
													"DraviVex Core Update Available", 
													MessageBoxButtons.OK, 
													MessageBoxIcon.Error,
													MessageBoxDefaultButton.Button1,
													MessageBoxOptions.ServiceNotification);
											}
										}
										else
										{
											Process.Start(pi);
										}
									}
									else
									{
										Process.Start(pi);
									}
								}

							}
						}
						else
						{
							// Without the installed core there is no version to compare, so the
							// run ends through the catch below, which logs and reports this.
							throw new Exception("DraviVex.Core.dll not found while trying to look for updates.");
						}
					
					}
					catch (Exception Ex)
					{
						// Any failure in the download or install steps ends this run; it is logged
						// and sent to the server, and the next tick tries again.
						logger.LogToFile("Error While Downloading/Validating or Installing Updates:\r\n" + Ex.Message + "\r\nStack Trace:" + Ex.StackTrace);
						try
						{ 
							dataConnection.UpdateError(LocalData.SessionSettings.company, LocalData.SessionSettings.password, Ex.Message + "\r\nStack Trace:" + Ex.StackTrace);
						}
						catch
						{
						}
					}
					finally
					{
						dataConnection.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Returns true only for a path strictly inside folder, comparing full paths without regard
		/// to case. Appending the separator to root makes folder C:\U\A reject C:\U\AB\x, and the
		/// length test rejects the folder itself.
		/// </summary>
		private static bool IsWithinFolder(string folder, string path)
		{
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.Length > root.Length && string.Compare(full, 0, root, 0, root.Length, true) == 0;
		}

		/// <summary>
		/// Downloads a file from the server 255 bytes at a time, each request starting at the count
		/// of bytes already kept, then writes them to saveAs, creating its folder or replacing an
		/// existing file. Nothing is written when the first request returns null or no bytes are
		/// kept.
		/// </summary>
		private void GetFile(WebDataConnection dataConnection, string filename, string saveAs)
		{
			ArrayList bytes = new ArrayList();
			int remainingBytes;

			byte[] incoming = dataConnection.Update(filename, 0, 255, out remainingBytes);
			if (incoming != null)
			{
				// While the server reports at least 255 remaining, the chunk is kept whole and the
				// next one requested. After that, a chunk with remainingBytes above zero is kept
				// only up to remainingBytes: with 40, the last 255 - 40 = 215 bytes appended are
				// removed; with 0 the last chunk is dropped.
				while (remainingBytes >= 255)
				{
					bytes.AddRange(incoming);
					incoming = dataConnection.Update(filename, bytes.Count, 255, out remainingBytes);		
				}
				if (remainingBytes > 0)
				{
					bytes.AddRange(incoming);
					if (remainingBytes != 255)
						bytes.RemoveRange(bytes.Count-(255-remainingBytes), (255-remainingBytes));
				}
				incoming = null;
			}
			if (bytes.Count > 0)
			{
				FileInfo file = new FileInfo(saveAs);
				if (!file.Directory.Exists)
					file.Directory.Create();

				FileStream stream = null;
				if (file.Exists)
					stream = file.Open(FileMode.Truncate, FileAccess.Write);
				else
					stream = file.Create();

				stream.Write((byte[])bytes.ToArray(typeof(byte)), 0, bytes.Count);
				stream.Close();
			}
		}

		private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// A call arriving while a check runs returns at once; finally clears the flag even
			// when CheckUpdates throws, so later ticks can run.
			if (!updating)
			{ 
				updating = true; 
				try
				{
					this.CheckUpdates();
				}
				finally
				{
					updating = false;
				}
			}
		}
	
	}
}
