/*
 * Keeps a process-wide copy of keyword, phrase, exclusion and template data fetched from a web
 * service, with a binary data file on disk as the fall-back. Construction reads registry settings
 * and creates the data folder. For the first instance outside the update and config tools, it also
 * runs a full load and starts a repeating timer. Each tick does one of three things, depending on
 * settings and the time since the last full reload: reload every set, refetch only the sets the
 * server reports as changed, or just read the data file. After a web fetch the derived patterns
 * and address tables are rebuilt, the session is saved, and report counters and keyword usage are
 * pushed back to the server. On a web error the data file is read instead, and an error containing
 * "Portal deactivated" empties both memory and the file.
 */
using System;
using MAPI.NET;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.Mail;
using System.Security.Policy;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using DraviVex.Core.Data;

namespace DraviVex.Core.Data
{
	public sealed class LocalData
	{		
		/// <summary>
		/// Holds all downloaded data plus the report counters. Load and ClearAll replace the object
		/// wholesale, so a reference kept by a caller goes stale; reading the Session property each
		/// time sees the current one.
		/// </summary>
		private static Session session = new Session();
		private static SessionSettings sessionSettings = new SessionSettings();
		/// <summary>
		/// Static and shared by every instance; only the constructor run that sees initialized
		/// still false attaches Timer_Elapsed and starts it.
		/// </summary>
		private static System.Timers.Timer timer  = new System.Timers.Timer();
		/// <summary>
		/// Set only when a full LoadData finishes every section. While it is MinValue the hour
		/// difference in Timer_Elapsed is huge, so a failed or skipped initial load leads to a full
		/// reload on the next tick.
		/// </summary>
		private static DateTime lastReload = DateTime.MinValue;
		private static bool initialized = false;
		/// <summary>
		/// Once UpdateData or UpdateServer has logged an error that caused ClearAll, those two
		/// methods stop writing any later errors to the debug log and the event log. LoadData
		/// always logs.
		/// </summary>
		private static bool hasLoggedDeactivation = false;
			
		/// <summary>
		/// Assigned in the constructor before LoadSettings, which uses it to build the default data
		/// file path.
		/// </summary>
		private string localDataTreeFolder = null;
		private static LocalData current = null;
		private DebugLogger debugLog = new DebugLogger("DraviVexDataLog.log");
		/// <summary>
		/// True while a timer tick or Load runs; Timer_Elapsed skips a tick that finds it set,
		/// since System.Timers ticks can overlap on thread-pool threads.
		/// </summary>
		private bool loading = false;
		public bool Loading {get {return loading;}}

		public static Session Session{get{return session;}}
		public static SessionSettings SessionSettings{get{return sessionSettings;}}
		/// <summary>
		/// Lazily creates the shared instance on first use, which also triggers the constructor's
		/// initial load and timer start.
		/// </summary>
		public static LocalData Current
		{
			get
			{
				if(current == null)
				{
					current = new LocalData();
				}
				return current;
			}
		}
		
		/// <summary>
		/// Only the first construction may start the timer; later instances just reload settings
		/// and log their calling context.
		/// </summary>
		public LocalData()
		{
			bool doTimers = false;

			if(!initialized)
			{
				initialized = true;
                doTimers = true;
			}
            // Must be set before LoadSettings, which reads it for the DataFilePath default.
            localDataTreeFolder = System.Environment.SystemDirectory + @"\DraviVex\Data";
            LoadSettings();
            debugLog.LogToFile("-- Initialized --");
            // Each assembly lookup has its own try block so one failure does not skip the others.
            // GetEntryAssembly returns null in a process not started from a managed executable;
            // the resulting exception is swallowed and doTimers keeps its value.
            string assemblyName = "";
            try
            {
                assemblyName = Assembly.GetCallingAssembly().GetName().Name;
                debugLog.LogToFile("Called By:" + assemblyName);
            }	   
            catch{}
            try
            {
                assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                debugLog.LogToFile("Executing Under:" + assemblyName);
            }
            catch{}
            try
            {
                assemblyName = Assembly.GetEntryAssembly().GetName().Name;
                debugLog.LogToFile("Entered By:" + assemblyName);
                // The update and config tools get settings and the folder, but no initial download
                // and no timer.
                if(assemblyName == "DraviVex.Update" || assemblyName == "DraviVex.Config")
                {
                    doTimers = false;
                }
            }
            catch{}

            // Save and Load expect this folder to exist for the default data file path.
            DirectoryInfo path = new DirectoryInfo(localDataTreeFolder); 
            if(!path.Exists)
                path.Create();

            if(doTimers)
            {
                // The first full load runs synchronously before the timer starts. The interval
                // converts minutes to milliseconds: the registry default of 2 gives 120000 ms.
                LoadData();            
                timer.Interval = sessionSettings.dataTimer * 60000;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
                // AutoReset makes the timer repeat; the loading flag in Timer_Elapsed keeps
                // overlapping ticks from running together.
                timer.AutoReset = true;
                debugLog.LogToFile("<-- DATA TIMER STARTED -->");
                timer.Start();
            }
		}

		/// <summary>
		/// Writes the whole session to the data file with BinaryFormatter. Every error is logged
		/// here and none reaches the caller, so the try/catch blocks around Save in the loaders
		/// never see one.
		/// </summary>
		public void Save()
		{
			debugLog.LogToFile("<-- SAVE TO DATAFILE -->");
			try
			{ 
				// An empty path falls back to LocalData.dat in the data folder and is stored back
				// into the settings.
				if(sessionSettings.dataFilePath == null || sessionSettings.dataFilePath == "")
				{
					sessionSettings.dataFilePath = localDataTreeFolder + @"\LocalData.dat";
				}
				FileInfo filePath = new FileInfo(sessionSettings.dataFilePath);

				BinaryFormatter bf = new BinaryFormatter();
				// FileMode.Create truncates an existing file, so each save fully replaces the
				// previous contents.
				FileStream stream = filePath.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				try
				{
					bf.Serialize(stream,session);
					stream.Close();
				}
				catch(Exception e)
				{
					try
					{
						stream.Close();
					}
					catch {}
					// Rethrown only to reach the outer catch, which logs the message.
					throw e;
				}
			}
			catch(Exception e)
			{
				debugLog.LogToFile("DATA FILE SAVE ERROR: " + e.Message);
			}
			debugLog.LogToFile("<-- SAVE TO DATAFILE END -->");
		}

		/// <summary>
		/// Replaces the session with the file's contents. If the file does not exist, the session
		/// in memory stays as it is. Errors are logged and not passed on.
		/// </summary>
		public void Load()
		{
			debugLog.LogToFile("<-- LOAD FROM DATAFILE -->");
			// The prior value is restored at the end, so a Load nested inside a timer tick does
			// not clear the tick's flag early.
			bool wasLoading = loading;
			loading = true;
			try
			{ 
				if(sessionSettings.dataFilePath == null || sessionSettings.dataFilePath == "")
				{
					sessionSettings.dataFilePath = localDataTreeFolder + @"\LocalData.dat";
				}
				FileInfo filePath = new FileInfo(sessionSettings.dataFilePath);
				if(filePath.Exists)
				{
					FileStream stream = null;
					try
					{
						BinaryFormatter bf = new BinaryFormatter();
						stream = filePath.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
						session = (Session)bf.Deserialize(stream);
						stream.Close();
						// Regex is not serializable everywhere, so the keyword expressions are built anew.
						session.sessionData.keywordsRegex = new Hashtable();
						KeywordRegex();
					}
					catch(Exception e)
					{
						try
						{
							if(stream != null)
								stream.Close();
						}
						catch {}

						// A failure whose message starts with "Cannot find the assembly" means the
						// file cannot be read by this build. Deleting it lets the next Save write
						// a fresh file instead of failing the same way on every load.
						try
						{
							if(e.Message.StartsWith("Cannot find the assembly"))
							{
								debugLog.LogToFile("Deleting DataFile");
								filePath.Delete();
								debugLog.LogToFile("Version Dependant DataFile Deleted");
							}
						}
						catch {}

						throw e;
					}
				}
			}
			catch(Exception e)
			{
				debugLog.LogToFile("DATA FILE LOAD ERROR: " + e.Message);
			}
			loading = wasLoading;
			debugLog.LogToFile("<-- LOAD FROM DATAFILE END -->");
		}

		/// <summary>
		/// Full reload of keywords, sensy phrases, sensy exclusions and templates, in that order,
		/// regardless of server change checks. A failure in any section rethrows, so later
		/// sections, lastReload and the Save are skipped. The outer catch then logs the error and
		/// falls back to Load. UpdateServer runs afterwards either way.
		/// </summary>
		public void LoadData()
		{
			debugLog.LogToFile("<-- LOAD DATA -->");
   		    LoadSettings();
			if(sessionSettings.enabled)
			{
				WebDataConnection host = new WebDataConnection(sessionSettings.dataWS);
				// wsTimeout is in minutes; the default 2 becomes a 120000 ms web call timeout.
				host.Timeout = sessionSettings.wsTimeout*60000;
				try
				{
					object[] dataRows = null;
					try
					{
						// The server time is read before the list, so the stamp is never later
						// than the data it marks. A failed section sets its stamp to null, and
						// UpdateData treats a null stamp as "refetch unconditionally".
						Session.sessionData.keywordsUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting keywordsUpdated:" + Session.sessionData.keywordsUpdated);
						dataRows = host.KeywordList(sessionSettings.company,sessionSettings.password);
						lock(Session.sessionData.keywords.SyncRoot)
						{
							Session.sessionData.keywords.Clear();
							foreach(object[] kwRow in dataRows)
							{
								// Each row is [key, fields]; fields[3] picks the language bucket,
								// so keywords becomes language to (key to fields). A repeated key
								// within one language makes Hashtable.Add throw and aborts the
								// whole load.
								string lang = ((object[])kwRow[1])[3].ToString();
								if(!Session.sessionData.keywords.ContainsKey(lang))
								{
									Session.sessionData.keywords.Add(lang,new Hashtable());
								}
                        
								((Hashtable)(Session.sessionData.keywords[lang])).Add(kwRow[0].ToString(),(object[])kwRow[1]);
							}
                        
                            KeywordRegex();
						}
					}
					catch(Exception keyE)
					{
                        Session.sessionData.keywordsUpdated = null;
						throw keyE;
					}

					try
					{
						Session.sessionData.sensyPhrasesUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting sensyPhrasesUpdated:" + Session.sessionData.sensyPhrasesUpdated);
						dataRows = host.SensyPhrasesList(sessionSettings.company,sessionSettings.password);
						lock(Session.sessionData.sensyPhrases.SyncRoot)
						{
							Session.sessionData.sensyPhrases.Clear();
							
							foreach(object[] phraseRow in dataRows)
							{
								// This costs one extra service call per phrase. The table is keyed
								// by the lowercased phrase text in fields[1], so phrases differing
								// only in case collapse into one entry, and the last one wins.
								object[] adminInfo = host.SensyAdminList(sessionSettings.company,sessionSettings.password, phraseRow[0].ToString());
								Session.sessionData.sensyPhrases[((object[])phraseRow[1])[1].ToString().ToLower()] = adminInfo;
							}

							SensyRegex();
						}
					}
					catch(Exception phraseE)
					{
                        Session.sessionData.sensyPhrasesUpdated = null;
						throw phraseE;
					}

					try
					{
						Session.sessionData.sensyExclusionsUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting sensyExclusionsUpdated:" + Session.sessionData.sensyExclusionsUpdated);

						dataRows = host.SensyExclusionList(sessionSettings.company,sessionSettings.password);
						lock(Session.sessionData.sensyExclusions.SyncRoot)
						{
							Session.sessionData.sensyExclusions.Clear();
							foreach(object[] exclRow in dataRows)
							{
								// Add throws on a repeated exclusion key and aborts the load;
								// UpdateData assigns through the indexer instead, where the last
								// row wins.
								Session.sessionData.sensyExclusions.Add(exclRow[0].ToString(),(object[])exclRow[1]);
							}

							SensyExclusionIndex();
						}
					}
					catch(Exception exE)
					{
						Session.sessionData.sensyExclusionsUpdated = null;
						throw exE;
					}

					try
					{
						Session.sessionData.templatesUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting templatesUpdated:" + Session.sessionData.templatesUpdated);
    
						debugLog.LogToFile("Getting Receiver Exclude List");
						dataRows = host.MailReceiverExcludeList(sessionSettings.company,sessionSettings.password);
						debugLog.LogToFile("Got " + dataRows.Length);
						lock(Session.sessionData.toExcludeList.SyncRoot)
						{
							Session.sessionData.toExcludeList.Clear();
							Session.sessionData.toExcludeList.AddRange(dataRows);        
						}
        
						debugLog.LogToFile("Getting Template List");
						dataRows = host.TemplateList(sessionSettings.company,sessionSettings.password);
						debugLog.LogToFile("Got " + dataRows.Length);
						lock(Session.sessionData.templates.SyncRoot)
						{
							Session.sessionData.templates.Clear();
							foreach(object[] templateRow in dataRows)
							{                        
								MessageTemplate templateObj = TemplateFromData((object[])templateRow[1],templateRow[0].ToString());
								Session.sessionData.templates.Add(templateRow[0].ToString(),templateObj);
							}

							// fromList and toList map a lowercased address to a comma-joined list
							// of campaign keys. For example, a sender listed for campaigns A and B
							// ends up as "A,B". Here the order follows Hashtable enumeration of
							// templates, not server order.
							lock(Session.sessionData.fromList.SyncRoot)
							{
								lock(Session.sessionData.toList.SyncRoot)
								{
									Session.sessionData.fromList.Clear();
									Session.sessionData.toList.Clear();
									foreach(DictionaryEntry templateObj in Session.sessionData.templates)
									{
										debugLog.LogToFile("Getting From/To Lists for Campaign:" + templateObj.Key);
										object[] senderList = host.MailSenderAddressList(sessionSettings.company,sessionSettings.password,templateObj.Key.ToString());
										object[] receiverList = host.MailReceiverAddressList(sessionSettings.company,sessionSettings.password,templateObj.Key.ToString());
										debugLog.LogToFile("Got " + senderList.Length + " Senders");
										debugLog.LogToFile("Got " + receiverList.Length + " Receivers");
                        
										ArrayList lwSenderList = new ArrayList();
										lwSenderList.AddRange(senderList);
                        
										ArrayList lwReceiverList = new ArrayList();
										lwReceiverList.AddRange(receiverList);

										// Re-entering a lock already held by this thread is
										// allowed, since Monitor locks are reentrant.
										lock(Session.sessionData.fromList.SyncRoot)
										{
											foreach(string sender in lwSenderList)
											{
												string lwSender = sender.ToLower();
												if(Session.sessionData.fromList.ContainsKey(lwSender))
												{
													Session.sessionData.fromList[lwSender] = Session.sessionData.fromList[lwSender] + "," + templateObj.Key;
												}
												else
												{
													Session.sessionData.fromList[lwSender] = templateObj.Key;
												}
											}
										}

										lock(Session.sessionData.toList.SyncRoot)
										{
											foreach(string receiver in lwReceiverList)
											{
												string lwReceiver = receiver.ToLower();
												if(Session.sessionData.toList.ContainsKey(lwReceiver))
												{
													Session.sessionData.toList[lwReceiver] = Session.sessionData.toList[lwReceiver] + "," + templateObj.Key;
												}
												else
												{
													Session.sessionData.toList[lwReceiver] = templateObj.Key;
												}
											}
										}
									}
								}
							}
						}
					}
					catch(Exception templateE)
					{
						Session.sessionData.templatesUpdated = null;
						throw templateE;
					}
                
					// Reached only when all four sections succeeded; this resets the reloadHours
					// countdown used by Timer_Elapsed.
					lastReload = DateTime.Now;   
					session.lastUpdated = DateTime.Now;
					try
					{
						Save();
					}
					catch{}
				}
				catch(Exception e)
				{
					// ClearAll empties memory and overwrites the file with the empty session, so
					// the Load below reads back empty data.
					if(e.Message.IndexOf("Portal deactivated") >= 0)
					{
						ClearAll();
					}

					debugLog.LogToFile("<-- LOAD DATA ERROR -->");
					debugLog.LogToFile("\t" + e.Message);
					debugLog.LogToFile("\tSTACTRACE: " + e.StackTrace);
					debugLog.LogToFile("<-- LOAD DATA ERROR END-->");
                    for(Exception ex = e.InnerException; ex != null; ex = ex.InnerException)
                    {
                        debugLog.LogToFile("<-- LOAD INNER DATA ERROR -->");
                        debugLog.LogToFile("\t" + ex.Message);
                        debugLog.LogToFile("\tSTACTRACE: " + ex.StackTrace);
                        debugLog.LogToFile("<-- LOAD INNER DATA ERROR END-->");
                    }                

					// The event source is registered under its log on first use; the entry
					// includes the service URL, message and stack.
					if(!EventLog.SourceExists("DraviVexData"))
					{
						EventLog.CreateEventSource("DraviVexData","DraviVex");
					}
					EventLog log = new EventLog("DraviVex");
					log.Source = "DraviVexData";
					string msgTxt = "Cannot get Data Connection Values from Web Service Database (\"" + host.Url + "\") \r\nDetails:\r\n";
					msgTxt += e.Message;
					msgTxt += "\r\nStack:" + e.StackTrace;
					log.WriteEntry(msgTxt,EventLogEntryType.Error,1);
					try
					{
						Load();
					} 
					catch
					{}
				}
				finally
				{
					host.Dispose();
				}
				debugLog.LogToFile("<-- LOAD DATA END -->");
			
				// Runs even after a failed load, so report counters are still pushed when the data
				// fetch fails.
				UpdateServer();
			}
		}

		/// <summary>
		/// Incremental refresh: each set is refetched only when its stamp is null or the matching
		/// server check reports a change since that stamp. When a stamp exists, the log line in the
		/// else branch calls the check a second time, so each such set costs two check calls. Error
		/// handling matches LoadData, except that logging is suppressed once hasLoggedDeactivation
		/// is set.
		/// </summary>
		public void UpdateData()
		{			
			debugLog.LogToFile("<-- UPDATE DATA -->");
			LoadSettings();
			if(sessionSettings.enabled)
			{
				WebDataConnection host = new WebDataConnection(sessionSettings.dataWS);
				host.Timeout = sessionSettings.wsTimeout*60000;
                try
                {
				object[] dataRows = null;
				if(Session.sessionData.keywordsUpdated == null)
				{
					debugLog.LogToFile("Keywords Updated Is Null");
				}
				else
				{
                    debugLog.LogToFile("Keywords Updated:" + Session.sessionData.keywordsUpdated);
					debugLog.LogToFile("Site Keywords Updated Is:" + host.KeywordsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.keywordsUpdated));
				}
                if(Session.sessionData.keywordsUpdated == null || (host.KeywordsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.keywordsUpdated)))
				{      
					try
					{						
                        Session.sessionData.keywordsUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting keywordsUpdated:" + Session.sessionData.keywordsUpdated);
						lock(Session.sessionData.keywords.SyncRoot)
						{            
							dataRows = host.KeywordList(sessionSettings.company,sessionSettings.password);
							// Clearing and refilling inside the lock means readers holding the
							// same SyncRoot never see a half-filled table.
							Session.sessionData.keywords.Clear();
							foreach(object[] kwRow in dataRows)
							{
								string lang = ((object[])kwRow[1])[3].ToString();
								if(!Session.sessionData.keywords.ContainsKey(lang))
								{
									Session.sessionData.keywords.Add(lang,new Hashtable());
								}
                        
								((Hashtable)Session.sessionData.keywords[lang]).Add(kwRow[0].ToString(),(object[])kwRow[1]);
							}
							KeywordRegex();
						}
					}
					catch(Exception e)
					{
						Session.sessionData.keywordsUpdated = null;
						throw e;
					}
				}
				if(Session.sessionData.sensyPhrasesUpdated == null)
				{
					debugLog.LogToFile("SensyPhrases Updated Is Null");
				}
				else
				{
					debugLog.LogToFile("SensyPhrases Updated:" + Session.sessionData.sensyPhrasesUpdated);
					debugLog.LogToFile("Site SensyPhrases Updated Is:" + host.SensyCheckPhrasesUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.sensyPhrasesUpdated));
				}
				if(Session.sessionData.sensyPhrasesUpdated == null || (host.SensyCheckPhrasesUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.sensyPhrasesUpdated)))
				{  
					try
					{
                        Session.sessionData.sensyPhrasesUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting sensyPhrasesUpdated:" + Session.sessionData.sensyPhrasesUpdated);
						lock(Session.sessionData.sensyPhrases.SyncRoot)
						{
							dataRows = host.SensyPhrasesList(sessionSettings.company,sessionSettings.password);
							Session.sessionData.sensyPhrases.Clear();
							foreach(object[] phraseRow in dataRows)
							{
								object[] adminInfo = host.SensyAdminList(sessionSettings.company,sessionSettings.password, phraseRow[0].ToString());
								Session.sessionData.sensyPhrases[((object[])phraseRow[1])[1].ToString().ToLower()] = adminInfo;
							}

							SensyRegex();
						}
					}
					catch(Exception e)
					{
						Session.sessionData.sensyPhrasesUpdated = null;
						throw e;
					}
				}
				if(Session.sessionData.sensyExclusionsUpdated == null)
				{
					debugLog.LogToFile("SensyExcl Updated Is Null");
				}
				else
				{
					debugLog.LogToFile("SensyExcl Updated:" + Session.sessionData.sensyExclusionsUpdated);
					debugLog.LogToFile("Site SensyExcl Updated Is:" + host.SensyCheckExclusionsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.sensyExclusionsUpdated));
				}
				if(Session.sessionData.sensyExclusionsUpdated == null || (host.SensyCheckExclusionsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.sensyExclusionsUpdated)))
				{    
					try
					{
                        Session.sessionData.sensyExclusionsUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                        debugLog.LogToFile("Setting sensyExclusionsUpdated:" + Session.sessionData.sensyExclusionsUpdated);
						lock(Session.sessionData.sensyExclusions.SyncRoot)
						{
							dataRows = host.SensyExclusionList(sessionSettings.company,sessionSettings.password);
							Session.sessionData.sensyExclusions.Clear();
							foreach(object[] exclRow in dataRows)
							{
								// Indexer assignment: a repeated exclusion key overwrites the
								// earlier row instead of throwing.
								Session.sessionData.sensyExclusions[exclRow[0].ToString()] = (object[])exclRow[1];
							}

							SensyExclusionIndex();
						}
					}
					catch(Exception e)
					{
						Session.sessionData.sensyExclusionsUpdated = null;
						throw e;
					}
				}
				if(Session.sessionData.templatesUpdated == null)
				{
					debugLog.LogToFile("Templates Updated Is Null");
				}
				else
				{
					debugLog.LogToFile("Templates Updated:" + Session.sessionData.templatesUpdated);
					debugLog.LogToFile("Site Templates Updated Is:" + host.CampaignsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.templatesUpdated));
				}
				if(Session.sessionData.templatesUpdated == null || (host.CampaignsUpdated(sessionSettings.company,sessionSettings.password, Session.sessionData.templatesUpdated)))
				{      
					try
					{
                                                Session.sessionData.templatesUpdated = host.ServerDateTime(sessionSettings.company,sessionSettings.password);
                                                debugLog.LogToFile("Setting templatesUpdated:" + Session.sessionData.templatesUpdated);
						lock(Session.sessionData.toExcludeList.SyncRoot)
						{
							dataRows = host.MailReceiverExcludeList(sessionSettings.company,sessionSettings.password);
							Session.sessionData.toExcludeList.Clear();
							Session.sessionData.toExcludeList.AddRange(dataRows);        
						}

						// Unlike LoadData, templates and from/to lists are all cleared first, then
						// rebuilt together in one pass in server row order.
						lock(Session.sessionData.templates.SyncRoot)
						{
							dataRows = host.TemplateList(sessionSettings.company,sessionSettings.password);
							debugLog.LogToFile("Total Templates Received: " + dataRows.Length);
							Session.sessionData.templates.Clear();   
							lock(Session.sessionData.fromList.SyncRoot)
								Session.sessionData.fromList.Clear();
							lock(Session.sessionData.toList.SyncRoot)
								Session.sessionData.toList.Clear();
							debugLog.LogToFile("Templates Cleared");
							foreach(object[] templateRow in dataRows)
							{  
								debugLog.LogToFile("Getting From/To Lists for Campaign:" + templateRow[0].ToString());
								object[] senderList = host.MailSenderAddressList(sessionSettings.company,sessionSettings.password,templateRow[0].ToString());
								object[] receiverList = host.MailReceiverAddressList(sessionSettings.company,sessionSettings.password,templateRow[0].ToString());
								debugLog.LogToFile("Got " + senderList.Length + " Senders");
								debugLog.LogToFile("Got " + receiverList.Length + " Receivers");
                        
								MessageTemplate templateObj = TemplateFromData((object[])templateRow[1],templateRow[0].ToString());
								// A repeated campaign key makes Add throw; that aborts the
								// template section and nulls templatesUpdated.
								Session.sessionData.templates.Add(templateRow[0].ToString(),templateObj);        
                        
								ArrayList lwSenderList = new ArrayList();
								lwSenderList.AddRange(senderList);
                        
								ArrayList lwReceiverList = new ArrayList();
								lwReceiverList.AddRange(receiverList);

								lock(Session.sessionData.fromList.SyncRoot)
								{
									foreach(string sender in lwSenderList)
									{
										string lwSender = sender.ToLower();
										if(Session.sessionData.fromList.ContainsKey(lwSender))
										{
											Session.sessionData.fromList[lwSender] = Session.sessionData.fromList[lwSender] + "," + templateRow[0].ToString();
										}
										else
										{
											Session.sessionData.fromList[lwSender] = templateRow[0].ToString();
										}
									}
								}

								lock(Session.sessionData.toList.SyncRoot)
								{
									foreach(string receiver in lwReceiverList)
									{
										string lwReceiver = receiver.ToLower();
										if(Session.sessionData.toList.ContainsKey(lwReceiver))
										{
											Session.sessionData.toList[lwReceiver] = Session.sessionData.toList[lwReceiver] + "," + templateRow[0].ToString();
										}
										else
										{
											Session.sessionData.toList[lwReceiver] = templateRow[0].ToString();
										}
									}
								}
							}
						}
					}
					catch(Exception e)
					{
						Session.sessionData.templatesUpdated = null;
						throw e;
					}
					debugLog.LogToFile("Templates Updated:" + Session.sessionData.templates.Count);
				}
				  
				// lastReload is not touched here, so incremental updates never postpone the next
				// full reload.
				session.lastUpdated = DateTime.Now;
				try
				{
					Save();
				}
				catch{}
			}
			catch (Exception e)
			{        
				// For example, the first "Portal deactivated" error is logged and sets
				// hasLoggedDeactivation. From then on, every error here, of any kind, is silent,
				// though ClearAll still runs.
				bool clearedData = false;
				if(e.Message.IndexOf("Portal deactivated") >= 0)
				{
					ClearAll();
					clearedData = true;
				}

				if(!hasLoggedDeactivation)
				{
					debugLog.LogToFile("<-- UPDATE DATA ERROR -->");
					debugLog.LogToFile("\t" + e.Message);
					debugLog.LogToFile("\tSTACTRACE: " + e.StackTrace);
					debugLog.LogToFile("<-- UPDATE DATA ERROR END-->");
                    for(Exception ex = e.InnerException; ex != null; ex = ex.InnerException)
                    {
                        debugLog.LogToFile("<-- UPDATE INNER DATA ERROR -->");
                        debugLog.LogToFile("\t" + ex.Message);
                        debugLog.LogToFile("\tSTACTRACE: " + ex.StackTrace);
                        debugLog.LogToFile("<-- UPDATE INNER DATA ERROR END-->");
                    }
					if(!EventLog.SourceExists("DraviVexData"))
					{
						EventLog.CreateEventSource("DraviVexData","DraviVex");
					}
					EventLog log = new EventLog("DraviVex");
					log.Source = "DraviVexData";
					string msgTxt = "Cannot get Data Connection Values from Web Service Database (\"" + host.Url + "\") \r\nDetails:\r\n";
					msgTxt += e.Message;
					msgTxt += "\r\nStack:" + e.StackTrace;
					log.WriteEntry(msgTxt,EventLogEntryType.Error,1);
					if(clearedData)
					{
						hasLoggedDeactivation = true;
					}
				}
				try
				{
					// Falls back to whatever the data file holds; after ClearAll that is the
					// emptied session.
					Load();
				} 
				catch
				{}
			}
			finally
			{
				host.Dispose();
			}
			debugLog.LogToFile("<-- UPDATE DATA END -->");
			
			UpdateServer();
			}
		}
		/// <summary>
		/// Sends report counters and keyword usage to the service. The counters are zeroed only
		/// after both calls return, so on any failure they carry over and are sent again on the
		/// next call. Usage is cleared only after a non-empty batch has been sent.
		/// </summary>
		public void UpdateServer()
		{
			debugLog.LogToFile("<-- UPDATE SERVER -->");
			WebDataConnection host = new WebDataConnection(sessionSettings.dataWS);
			host.Timeout = sessionSettings.wsTimeout*60000;
			try
			{
				host.UpdateServerStatus(sessionSettings.company, sessionSettings.password, session.sessionReport.brandedMails, session.sessionReport.keywordsFound, session.sessionReport.sensyCatches,session.sessionReport.sensyApproved,session.sessionReport.sensyRejected,sessionSettings.version);
				lock(Session.sessionData.keywordUsage.SyncRoot)
				{
					// Each element is a two-item object[] of usage key and value; an empty table
					// sends nothing.
					object[] usageArray = new object[Session.sessionData.keywordUsage.Count];
					int cnt = 0;
					foreach(DictionaryEntry kwUsage in Session.sessionData.keywordUsage)
					{
						usageArray[cnt] = new object[]{kwUsage.Key,kwUsage.Value};
						cnt++;
					}
					if(usageArray.Length > 0)
					{
						host.KeywordUsageUpdate(sessionSettings.company,sessionSettings.password,usageArray);
						Session.sessionData.keywordUsage.Clear();
					}
				}
				session.sessionReport.brandedMails = 0;
				session.sessionReport.keywordsFound = 0;
				session.sessionReport.sensyCatches = 0;
				session.sessionReport.sensyApproved = 0;
				session.sessionReport.sensyRejected = 0;
			}
			catch(Exception e)
			{
				bool clearedData = false;
				if(e.Message.IndexOf("Portal deactivated") >= 0)
				{
					ClearAll();
					clearedData = true;
				}

				if(!hasLoggedDeactivation)
				{
					debugLog.LogToFile("<-- UPDATE SERVER ERROR -->");
					debugLog.LogToFile("\t" + e.Message);
					debugLog.LogToFile("\tSTACTRACE: " + e.StackTrace);
					debugLog.LogToFile("<-- UPDATE SERVER ERROR END-->");

					if(!EventLog.SourceExists("DraviVexData"))
					{
						EventLog.CreateEventSource("DraviVexData","DraviVex");
					}
					EventLog log = new EventLog("DraviVex");
					log.Source = "DraviVexData";
					string msgTxt = "Cannot SAVE Report Values To Web Service Database (\"" + host.Url + "\") \r\nDetails:\r\n";
					msgTxt += e.Message;
					msgTxt += "\r\nStack:" + e.StackTrace;
					log.WriteEntry(msgTxt,EventLogEntryType.Error,1);
					if(clearedData)
					{
						hasLoggedDeactivation = true;
					}
				}
			}
			finally
			{
				host.Dispose();
			}
			debugLog.LogToFile("<-- UPDATE SERVER END -->");
		}

		/// <summary>
		/// Overwrites the static settings from the HKLM software key, falling back to defaults for
		/// absent values. If the key is missing, OpenSubKey returns null and the first GetValue
		/// throws, leaving every setting as before. An exception partway through leaves earlier
		/// fields updated and later ones unchanged.
		/// </summary>
		public void LoadSettings()
		{	
			lock(this)
			{
				debugLog.LogToFile("<-- LOAD REGISTRY SETTINGS -->");            
				try
				{        
					// The domain is everything after the first dot: "a.b.c" gives "b.c". A name
					// with no dot gives IndexOf of -1, so Substring(0) keeps the whole name. The
					// domain feeds the default admin address and the LDAP default.
					string hostName = Dns.GetHostByName(Dns.GetHostName()).HostName;
					string hostDomain = hostName.Substring(hostName.IndexOf(".")+1);
					string adminEmail = "SensyCheck@" + hostDomain;
					RegistryKey hmKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DraviVex",false);
					sessionSettings.dataTimer = Convert.ToInt32(hmKey.GetValue("DataTimer",2));
					sessionSettings.dataWS = hmKey.GetValue("DataWS","http://localhost/DraviVex/Data/DataTransfer.asmx").ToString();
					sessionSettings.company = hmKey.GetValue("Company","").ToString();
					sessionSettings.password = hmKey.GetValue("Password","").ToString();
					sessionSettings.debug = Convert.ToBoolean(hmKey.GetValue("Debug",false));
					// A trailing backslash is always appended, so the default "c:" becomes "c:\".
					sessionSettings.debugLogPath = hmKey.GetValue("DebugLogPath","c:").ToString() + @"\";
					sessionSettings.loadOnly = Convert.ToBoolean(hmKey.GetValue("LoadOnly",false));
					sessionSettings.dataFileOnly = Convert.ToBoolean(hmKey.GetValue("DataFileOnly",false));
					sessionSettings.dataFilePath = hmKey.GetValue("DataFilePath",localDataTreeFolder + @"\LocalData.dat").ToString();
                    sessionSettings.sensyAdminEmail = (string)hmKey.GetValue("SensyAdminEmail",adminEmail);
					sessionSettings.wsTimeout = Convert.ToInt32(hmKey.GetValue("WSTimeout",2));
					sessionSettings.reloadHours = Convert.ToInt32(hmKey.GetValue("ReloadHours",24));        
					sessionSettings.stripHTML = Convert.ToBoolean(hmKey.GetValue("StripHTML",false));
					sessionSettings.stripSignature = Convert.ToBoolean(hmKey.GetValue("StripSignature",true));
					sessionSettings.reApplyTemplates = Convert.ToBoolean(hmKey.GetValue("ReApplyTemplates",false));
					sessionSettings.enabled = Convert.ToBoolean(hmKey.GetValue("Enabled",false));
					sessionSettings.connectionProxy = (string)hmKey.GetValue("ConnectionProxy",null);
					sessionSettings.connectionProxyUser = (string)hmKey.GetValue("ConnectionProxyUser",null);
					sessionSettings.connectionProxyPwd = (string)hmKey.GetValue("ConnectionProxyPwd",null);
					sessionSettings.connectionProxyDomain = (string)hmKey.GetValue("ConnectionProxyDomain",null);
					sessionSettings.embedAllImages = Convert.ToBoolean(hmKey.GetValue("EmbedAllImages",false));
					sessionSettings.keywordLimit = Convert.ToInt32(hmKey.GetValue("KeywordLimit",6000));
					// The stored integer is cast straight to UpdateSettings, without checking it
					// against the defined values.
					sessionSettings.updateSetting = (UpdateSettings)Convert.ToInt32(hmKey.GetValue("UpdateSetting",0));
					sessionSettings.updateHour = Convert.ToInt32(hmKey.GetValue("UpdateHour",0));

					sessionSettings.adEnabled = Convert.ToBoolean(hmKey.GetValue("ADEnabled",true));
					sessionSettings.adServer = (string)hmKey.GetValue("ActiveDirectory","LDAP://" + hostDomain);
					sessionSettings.imageCachePath = (string)hmKey.GetValue("ImageCachePath",Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));

					// Capped at 48 with no lower bound. With 0, Floor of the elapsed hours is
					// always at least 0, so every tick does a full LoadData.
					if(sessionSettings.reloadHours > 48)
						sessionSettings.reloadHours = 48;

					string version = "??.???.????";
					try
					{
						version = Assembly.GetCallingAssembly().GetName().Version.ToString();
					}
					catch {}
					sessionSettings.version = (string)hmKey.GetValue("Version","Unknown") + " [Core v" + version + "]";
					sessionSettings.installPath = (string)hmKey.GetValue("InstallPath",@"");
					// An empty or missing InstallPath defaults to a folder under Program Files.
					if(sessionSettings.installPath == "")
					{
						sessionSettings.installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\DraviVex";
					}

					hmKey.Close();
				}
				catch(Exception regE)
				{
					debugLog.LogToFile("ERROR: Registery Settings Could Not Be Loaded:" + regE.Message);
					try
					{
						DebugLogger.LogErrorToEventLog("Could not Load Registery Settings",regE);
					}
					catch {}
				}
				debugLog.LogToFile("<-- LOAD REGISTRY SETTINGS END -->");
			}            
		}

		/// <summary>
		/// Replaces the shared session with an empty one, so every later reader sees no data until
		/// a successful fetch.
		/// </summary>
		private void ClearAll()
		{
			session = new Session();
			// The data file is cleared too, so the fall-back to it does not bring the data back.
			Save();
		}

		/// <summary>
		/// Ticks that arrive while loading is set are dropped. dataFileOnly means only the file is
		/// read and no web calls are made. loadOnly means every tick is a full load. Otherwise the
		/// hours since lastReload decide: with reloadHours 24, 25.5 hours floors to 25 and runs
		/// LoadData, while 23.9 floors to 23 and runs UpdateData.
		/// </summary>
		private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if(!loading)
			{
				loading = true;
				try
				{
					if(!sessionSettings.dataFileOnly)
					{
						if(!sessionSettings.loadOnly)
						{
							if(Math.Floor((DateTime.Now - lastReload).TotalHours) >= sessionSettings.reloadHours)
							{
								LoadData();
							}else
							{
								UpdateData();
							}
						}else
						{
							LoadData();
						}
					}else
					{
						try
						{
							Load();
						}
						catch(Exception df)
						{
							debugLog.LogToFile("Data File Load Error:" + df.Message);
						}
					}			
				}
				finally
				{
					// Cleared in finally so an exception in a load cannot block all later ticks.
					loading = false;
				}
			}
		}


		/// <summary>
		/// Builds one alternation pattern string over all sensy phrases and stores it as text, not
		/// as a compiled Regex. With phrases "a b" and "c.d" the result is
		/// ((?&lt;keyword&gt;\ba\s+b\b)|(\bc\.d\b)). No phrases gives an empty string.
		/// </summary>
		private void SensyRegex()
		{
			Session.sessionData.sensyRegex = null;
			if(Session.sessionData.sensyPhrases.Count > 0)
			{
				string regExStr = @"((?<keyword>\b";
				foreach(DictionaryEntry phrase in Session.sessionData.sensyPhrases)
				{
                    string keyReg = phrase.Key.ToString().ToLower();

					// The backslash is escaped first so backslashes added by later replacements
					// are not doubled. "+" is escaped before spaces become \s+, so the quantifier
					// that replacement introduces stays unescaped.
					keyReg = 
                        keyReg.Replace("\\",@"\\")
                        .Replace(".",@"\.").Replace("+",@"\+").Replace("?",@"\?").Replace("*",@"\*")
                        .Replace("[",@"\[").Replace("]",@"\]").Replace("{",@"\{").Replace("}",@"\}")
                        .Replace(" ",@"\s+")
                        .Replace("/",@"\/")
						.Replace("\"",@"\""")
						.Replace("'",@"\'")
                        .Replace("!",@"\!")
					    .Replace("@",@"\@");		
                    
					regExStr += keyReg.Replace("|",@"\|")
                        .Replace("#",@"\#")
                        .Replace("$",@"\$")
                        .Replace("%",@"\%")
                        .Replace("^",@"\^")
                        .Replace("&",@"\&")
                        .Replace("-",@"\-")
                        .Replace("(",@"\(")
                        .Replace(")",@"\)");

					regExStr += @"\b)|(\b";
				}

                // Each phrase appends the 7 characters \b)|(\b; dropping the last 4 removes the
                // trailing |(\b after the final phrase, and ")" closes the outer group.
                regExStr = regExStr.Substring(0, regExStr.Length - 4) + ")";
                Session.sessionData.sensyRegex = regExStr.Trim();
                debugLog.LogToFile("SENSY REGEX:" + regExStr);
			}
            else
            {
                Session.sessionData.sensyRegex = "";
            }
		}


		/// <summary>
		/// For each language, compiles one Regex per distinct lowercased keyword text, keyed by
		/// keyword key, and records the escaped text in keywordWords. Duplicates are checked per
		/// language only, since dupCheckList is recreated for each bucket. A later key with text
		/// already seen in that language gets no entry. The same key in two languages keeps the
		/// last one enumerated.
		/// </summary>
		private void KeywordRegex()
		{
			lock(Session.sessionData.keywordWords)
			{
				lock(Session.sessionData.keywordsRegex)
				{
					Session.sessionData.keywordsRegex.Clear();
					Session.sessionData.keywordWords.Clear();
					foreach(DictionaryEntry kwEntry in Session.sessionData.keywords)
					{
						ArrayList dupCheckList = new ArrayList();
						foreach(DictionaryEntry keyword in (Hashtable)kwEntry.Value)
						{
							object[] kw = (object[])keyword.Value;
							string kw1 = kw[1].ToString().ToLower();
							if(!dupCheckList.Contains(kw1))
							{
								dupCheckList.Add(kw1);
								// Same escaping order as SensyRegex, for the same reason:
								// backslash first, and "+" before spaces become \s+.
								kw1 = kw1
									.Replace("\\",@"\\")
									.Replace(".",@"\.").Replace("+",@"\+").Replace("?",@"\?").Replace("*",@"\*")
									.Replace("[",@"\[").Replace("]",@"\]").Replace("{",@"\{").Replace("}",@"\}")
                                    .Replace(" ",@"\s+")
									.Replace("/",@"\/")
									.Replace("\"",@"\""")
									.Replace("'",@"\'")
									.Replace("!",@"\!")
									.Replace("@",@"\@");			
				
								kw1 = kw1
									.Replace("|",@"\|")
									.Replace("#",@"\#")
									.Replace("$",@"\$")
									.Replace("%",@"\%")
									.Replace("^",@"\^")
									.Replace("&",@"\&")
									.Replace("-",@"\-")
									.Replace("(",@"\(")
									.Replace(")",@"\)");

								// The pattern needs a preceding tag and then non-tag text before
								// the keyword, which is bounded by \b. The lookbehind rejects a
								// keyword that follows an opening <A tag, and IgnoreCase makes
								// that cover <a too. ExplicitCapture keeps only the named groups
								// pretext and keyword.
								string regS = @"(?<pretext>(<[^>]*>[^<>]*?))(?<keyword>(?<!<A[^>]*>[^<>]*)\b" + kw1 + @"\b)+";			
								Session.sessionData.keywordsRegex[keyword.Key.ToString()] = new System.Text.RegularExpressions.Regex(regS,System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.Multiline|System.Text.RegularExpressions.RegexOptions.ExplicitCapture);
								Session.sessionData.keywordWords[keyword.Key.ToString()] = kw1;
							}
						}
						dupCheckList = null;
					}
				}
			}
		}

		/// <summary>
		/// Flattens the exclusion rows into a list of their lowercased fields[1] text; it must be
		/// rerun whenever sensyExclusions changes.
		/// </summary>
		private void SensyExclusionIndex()
		{
			Session.sessionData.sensyExclusionList.Clear();
			foreach(object[] excl in Session.sessionData.sensyExclusions.Values)
			{
				Session.sessionData.sensyExclusionList.Add(excl[1].ToString().ToLower());
			}
		}

		/// <summary>
		/// Uses fields 1, 2, 5, 6 and 7 of the row: XSL text, embed-images flag, footer, header and
		/// company id. The flag goes through Convert.ToBoolean on a string, so anything other than
		/// "true" or "false" in any case throws FormatException; malformed XSL throws while
		/// parsing. Either way the caller's template section aborts.
		/// </summary>
		private MessageTemplate TemplateFromData(object[] dataLine, string campaignID)
		{			
			MessageTemplate templateObj = new MessageTemplate();
			string templateXslTransform=null;
			bool templateEmbedImages=false;
			string templateFooterText=null;
			string templateHeaderText=null;
			string templateCompanyID = null;

			templateXslTransform = dataLine[1].ToString();
			templateEmbedImages = Convert.ToBoolean(dataLine[2].ToString());
			templateFooterText = dataLine[5].ToString();
			templateHeaderText = dataLine[6].ToString();
			templateCompanyID = dataLine[7].ToString();

			templateObj.CampaignID = campaignID;
        
			// The XSL text is parsed twice: once into an XmlDocument kept as the template, and
			// once into a loaded XslTransform. Both use a null XmlResolver, so external references
			// in the stylesheet are not resolved.
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(templateXslTransform);
			templateObj.XslTemplate = doc;

			templateObj.TextFooter = templateFooterText;
			templateObj.TextHeader = templateHeaderText;

			templateObj.EmbedImages = templateEmbedImages;
			templateObj.CompanyID = templateCompanyID;

			StringReader sr = new StringReader(templateXslTransform);
			XmlTextReader xslReader = new XmlTextReader(sr);
			xslReader.XmlResolver = null;
			XPathDocument xsl = new XPathDocument(xslReader);
			XslTransform xslt = new XslTransform();
			xslt.Load(xsl,null,null);
			templateObj.XslTransform = xslt;  
			return templateObj;
		}
	}
}
