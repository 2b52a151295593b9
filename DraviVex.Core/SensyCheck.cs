/*
 * Holds outgoing mail that contains configured sensitive phrases until an approver answers, then
 * carries out that answer. SensyCheckMail first refreshes a spool directory of queued messages,
 * each stored in a file named by a GUID and indexed by that name in the shared spool table. A
 * message whose first To user name is such a GUID is an approver's reply, because approval
 * requests set their Reply-To to that GUID at sensimail.reply. An APPROVE subject resends the
 * stored message, and a REJECT subject mails its sender a refusal with the stored message
 * attached; the file and table entry are then removed. Any other message from a non-excluded
 * sender, with a non-excluded recipient, without this run's marker and containing sensitive
 * phrases, triggers a notice to the sender and a request to each mapped approver, and is then
 * written to the spool.
 */
using System;
using MAPI.NET;
using System.Collections;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace DraviVex.Core
{
		/// <summary>
		/// All members are static, so the spool table and marker are shared by every caller in the
		/// process. Adds to and removes from the table are made under its SyncRoot lock.
		/// </summary>
		public sealed class SensyCheck
		{
				///<summary>
				///Main exported function for SensyCheck
				///</summary>
				public static bool SensyCheckMail(MAPI.NET.Mime.Message message, DebugLogger debugLog)
				{

						// Stays false unless a reply is handled or a message is queued. The catch
						// block does not touch it, so a throw before either assignment makes the
						// method return false.
						bool catched = false;

						try
						{

								// When the feature is disabled, nothing is checked and the method
								// returns false.
								if(Data.LocalData.SessionSettings.enabled)
								{

										// Called for every message. It creates the directory if
										// needed, purges expired files and loads files left by
										// earlier runs into spool before the lookup below.
										DirectoryInfo spoolDirectory = GetSensySpool(Environment.SystemDirectory + "\\DraviVex\\SensyMailSpool");

										string toUser = "";
										// Only the first To address is examined. With no To
										// addresses, toUser stays empty and the reply branch is
										// skipped.
										if(message.To.Count>0)
										{
												if(message.To[0].Username != null)
														toUser = message.To[0].Username.Trim();

												debugLog.LogToFile("--------------");
						 						debugLog.LogToFile("To User is:" + toUser);
												debugLog.LogToFile("--------------");
										}
		
										// A reply sent to the Reply-To address set further down,
										// <guid>@sensimail.reply, arrives with the GUID as its
										// user name, and that GUID is the key of the queued
										// message's spool entry.
										if(toUser!= "" && spool.Contains(toUser))
										{
												debugLog.LogToFile("--------------");
						 						debugLog.LogToFile("Reply to SENSI");
												debugLog.LogToFile("--------------");

												// The subject test ignores case and checks only the
												// prefix, so "Reject: too many figures" and "REJECT"
												// both match. A subject starting with neither word
												// still sets catched, so the reply is held back and
												// the queued message stays in the spool.
												if(message.Subject.ToLower().StartsWith("reject"))
												{
														string originalMessage = ReadFile(toUser);

														MAPI.NET.Mime.Message original = new MAPI.NET.Mime.Message(originalMessage);

														// The refusal is addressed to the stored message's
														// sender and carries the approver's address as its
														// From.
														string to = original.From.ToString();
														
														MAPI.NET.Mime.Message reject = new 
																MAPI.NET.Mime.Message();

														reject.To = new 
																MAPI.NET.AddressList(to);
														reject.From = message.From;

														reject.Subject = "DraviVex SensyCheck Outgoing Mail Request Denied";
														reject.TextBody = "The attached mail message has been picked up by DraviVex SensyCheck as containing " +
																"sensitive information, in the approval process, request was denied to send this mail" +
																" for the following reason.\r\n\r\n";
														// Remove(0,6) drops the six letters of the leading
														// keyword and keeps the rest as the reason. For
														// example, "REJECT Contains salary data" gives
														// "Reason: Contains salary data".
														reject.TextBody += "Reason:" + message.Subject.Remove(0,6);

														MAPI.NET.Mime.BodyPart att = new 
																MAPI.NET.Mime.BodyPart();
														att.ContentType = "text/plain";
														att.ContentTransferEncoding = MAPI.NET.Mime.ContentTransferEncoding.Base64;
														att.FileName = "OriginalMessage.eml";
														att.Body.WriteText(originalMessage);
														
														reject.BodyParts.Add(att);

														// Sets the marker so that, when this mail passes
														// through the sink, the marker test lets it go
														// without a phrase check.
														reject.Fields["sensireplyv"].Value=replyMark;
														reject.Send();

														// The file is deleted and the entry removed only
														// after Send returns. If sending throws, the message
														// stays queued and a later reply can act on it
														// again.
														FileInfo file = (FileInfo)spool[toUser];
														file.Delete();

														lock(spool.SyncRoot)
																spool.Remove(toUser);

														// The report counters are shared by concurrent
														// calls, so they are incremented atomically.
														System.Threading.Interlocked.Increment(ref Data.LocalData.Session.sessionReport.sensyRejected);
												}
												else if(message.Subject.ToLower().StartsWith("approve"))
												{
														debugLog.LogToFile("--------------");
						 								debugLog.LogToFile("APPROVED");
														debugLog.LogToFile("--------------");

														string originalMessage = ReadFile(toUser);

														MAPI.NET.Mime.Message original = new MAPI.NET.Mime.Message(originalMessage);

														// The stored message is resent unchanged apart from
														// the marker, which lets it skip the phrase check it
														// failed before.
														original.Fields["sensireplyv"].Value=replyMark;
														original.Send();

														FileInfo file = (FileInfo)spool[toUser];
														file.Delete();

														lock(spool.SyncRoot)
																spool.Remove(toUser);

														System.Threading.Interlocked.Increment(ref Data.LocalData.Session.sessionReport.sensyApproved);

												}

												catched = true;
							
										}
										else if(!Data.DataUtil.SensiExclude(message.From.FullAddress))
										{
												// Only catch em if the message contains at least 1 not-excluded recipient
												int nr = 0;

												// Counts the To addresses that are excluded; the
												// test below needs at least one that is not. With
												// three recipients of which two are excluded, nr is
												// 2 and the message is checked. With all three
												// excluded, or with no To addresses, it is let
												// through.
												foreach(MAPI.NET.Address ad in message.To)
														if(Data.DataUtil.SensiExclude(ad.FullAddress))
																nr++;

												if(nr<message.To.Count)
												{
														// Mail that SensyCheck sent itself carries this
														// process's marker and skips the check. The marker
														// is a new GUID each time the process starts, so
														// mail marked by an earlier process does not match
														// and is checked again.
														if(message.Fields["sensireplyv"].Value == null || message.Fields["sensireplyv"].Value != replyMark)
														{
																// This test and the later GetSensyWords call each
																// build the full mail content text separately.
																if(ContainsSensyWords(message))
																{

																		// Send notification to user

																		// just using uid for filename, it will be less specific..
																		Guid id = Guid.NewGuid();

																		MAPI.NET.Mime.Message feedback = new 
																				MAPI.NET.Mime.Message();

																		feedback.To = new 
																				MAPI.NET.AddressList(message.From.ToString());

																		string myHostName = Dns.GetHostByName(Dns.GetHostName()).HostName;
																		int pos = myHostName.IndexOf(".")+1;
																		string domain = myHostName.Substring(pos);

																		string sensyfrom = "SensyCheck@" + domain;

																		// A configured admin address, lowercased, replaces
																		// the default sender.
																		if(Data.LocalData.SessionSettings.sensyAdminEmail!=null)
																				sensyfrom = Data.LocalData.SessionSettings.sensyAdminEmail.ToLower();

																		MatchCollection matches = GetSensyWords(message);


																		ArrayList recPhrases = new ArrayList();

																		lock(matches.SyncRoot)
																		{
																				// Collects each distinct "keyword" group value in
																				// lower case, so "Budget" and "budget" count once.
																				foreach(Match word in matches)
																				{
																						if(!recPhrases.Contains(word.Groups["keyword"].Value.ToLower()))
																						{
																								recPhrases.Add(word.Groups["keyword"].Value.ToLower());
																						}
																				}
																		}

																		string recTxt = "Containing Words/Phrases:\r\n";
																		recTxt += "-----------------\r\n";

																		ArrayList recMail = new ArrayList();

																		lock(Data.LocalData.Session.sessionData.sensyPhrases.SyncRoot)
																		{
																				// Only phrases found as keys in sensyPhrases are
																				// listed in the text and contribute approvers. Each
																				// value is an object array whose items are used as
																				// address strings further down. An address mapped to
																				// several matched phrases is added once per phrase
																				// and so receives one request for each.
																				foreach(string recPhrase in recPhrases)
																				{
																						if(Data.LocalData.Session.sessionData.sensyPhrases.ContainsKey(recPhrase))
																						{
																								recTxt += "\"" + recPhrase + "\"\r\n";
																								object[] recItems = 
																										(object[])Data.LocalData.Session.sessionData.sensyPhrases[recPhrase];

																								recMail.AddRange(recItems);
																						}
																				}
																		}

																		feedback.From = new 
																				MAPI.NET.Address(sensyfrom);

																		feedback.Subject = "DraviVex SensyCheck Outgoing Mail Queued for Approval";
																		feedback.TextBody = "Dravivex SensyCheck has detected possible sensitive information in" + 
																				" the message bellow, it will remain in the queue until approved or rejected" + 
																				" by and administrator.\r\n\r\n";
																		feedback.TextBody += "To: " + message.To + "\r\n";
																		feedback.TextBody += "From: " + message.From + "\r\n";
																		feedback.TextBody += "Subject: " + message.Subject + "\r\n\r\n";
																		feedback.TextBody += recTxt;

																		feedback.Fields["sensireplyv"].Value=replyMark;
																		feedback.Send();


																		// When no matched phrase has approvers, no request
																		// is sent, but the message is still written to the
																		// spool and held.
																		foreach(string send in recMail)
																		{
																				// send notification to approver(s)
																				MAPI.NET.Mime.Message approver = new MAPI.NET.Mime.Message();
																				approver.To = new MAPI.NET.AddressList(send);
																				// The request shows the original sender as its
																				// sender, while the reply-to header below steers the
																				// approver's answer back to this queue entry.
																				approver.From = message.From;

																				approver.Subject = "DraviVex SensyCheck Outgoing Mail Approval Required";
																				approver.TextBody = "Dravivex SensyCheck has detected possible sensitive information in" + 
																						" the attached message. The original message is attached to this mail." + 
																						" The message will not be sent until it has been approved.\r\n\r\n" + 
																						"You have been assigned as a Dravivex SensyCheck Administrator" + 
																						" for the sensitive phrase below.\r\n\r\n"+
																						"You can therefore approve the sending of the message by" + 
																						" replying to this message with APPROVE in the subject line.\r\n\r\n" +
																						"To reject the request, reply to this message with the word REJECT" +
																						" in the subject line. You can also provide a reason for rejecting the" +
																						" sending of the mail, e.g. \"REJECT This mail contains sensitive financial" +
																						" data, please revise.\"\r\n\r\n";
																				approver.TextBody += "To: " + message.To + "\r\n";
																				approver.TextBody += "From: " + message.From + "\r\n";
																				approver.TextBody += "Subject: " + message.Subject + "\r\n\r\n";
																				approver.TextBody += recTxt;

																				approver.Fields["sensireplyv"].Value=replyMark;

																				// This address ties the approver's reply to the
																				// spool file written below, whose name is the same
																				// GUID string.
																				approver.Fields["reply-to"].Value=id + "@sensimail.reply";

																				MAPI.NET.Mime.BodyPart att = new 
																						MAPI.NET.Mime.BodyPart();
																				att.ContentType = "text/plain";
																				att.ContentTransferEncoding = MAPI.NET.Mime.ContentTransferEncoding.Base64;
																				att.FileName = "OriginalMessage.eml";
																				// The full message text is attached so the approver
																				// can read it. The same text is what gets stored in
																				// the spool file.
																				att.Body.WriteText(message.ToString());
						
																				approver.BodyParts.Add(att);

																				approver.Send();
																		}


																		// The spool file is written only after all notices
																		// are sent. If a Send throws first, nothing is
																		// stored, catched stays false and the exception is
																		// logged below.
																		FileInfo file = new FileInfo(spoolDirectory.FullName + "\\" + id.ToString());
																		StreamWriter writer = file.CreateText();
																		writer.Write(message.ToString());
																		writer.Close();
																		lock(spool.SyncRoot)
																				spool.Add(id.ToString(),file);

																		catched = true;
						
																		System.Threading.Interlocked.Increment(ref Data.LocalData.Session.sessionReport.sensyCatches);

																}
														}
												}
										}

										// Written for every enabled call that ends without an
										// exception, whether or not anything was caught.
										debugLog.LogToFile("<--Sensyd-->");
								}

						}
						catch(Exception ex)
						{
								// Any failure is logged to both the event log and the debug file
								// and is not rethrown, so the caller always gets a result.
								DebugLogger.LogErrorToEventLog("SensyCheck Exception",ex);

								debugLog.LogToFile("------------------------------------\r\nSENSYCHECK ERROR\r\n------------------------------------");
								debugLog.LogToFile(ex.Message);
								debugLog.LogToFile(ex.StackTrace);
								debugLog.LogToFile("------------------------------------");
						}

						return catched;
				}

				/// <summary>
				/// Check if message violates Sensy
				/// </summary>
				private static bool ContainsSensyWords(MAPI.NET.Mime.Message message)
				{
						// Builds the content text and passes the phrase test to the data layer.
						return Data.DataUtil.ContainsSensyWords(GetMailContent(message));
				}

				/// <summary>
				/// Retrieves Mailcontent (Body and Attachments) with special conversions for attachments
				/// </summary>
				private static string GetMailContent(MAPI.NET.Mime.Message message)
				{
						// Gathers everything the phrase search should see into one string, one
						// WriteLine per piece. The pieces are the message's string form, each
						// non-null body, the text of every body part and the raw data of TNEF
						// attachments.
						StringWriter writer = new StringWriter();

						writer.WriteLine(message.ToString());

						if(message.HTMLBody!=null)
								writer.WriteLine(message.HTMLBody);

						if(message.TextBody!=null)
								writer.WriteLine(message.TextBody);

						if(message.RTFBody!=null)
								writer.WriteLine(message.RTFBody);

						try
						{
								// A Message is itself a BodyPart, so the walk starts at the top
								// and covers every nested part. A failure there is swallowed, and
								// the text gathered so far is still returned.
								MAPI.NET.Mime.BodyPart part = message;
								PartToWriter(ref writer, part);
						}
						catch
						{
						} 

						try
						{
								if(message.IsTNEFPart)
								{
										MAPI.NET.TNEFMessage tnef = message.GetTNEFMessage();

										foreach(MAPI.NET.TNEFAttachment attach in tnef.Attachments)
										{
												// Each attachment's raw stream is rewound and read
												// whole, then decoded with the system default code
												// page, so binary attachments add whatever text that
												// decoding yields. A failure in this block ends the
												// loop quietly and keeps the attachments already
												// written.
												byte[] bytes = new byte[attach.RawData.Length];
												attach.RawData.Position=0;
												attach.RawData.Read(bytes,0,bytes.Length);

												writer.WriteLine(System.Text.Encoding.Default.GetString(bytes));

										}

								}
						}
						catch
						{
						} 

						return writer.ToString();
				}

				/// <summary>
				/// Find all the words that violate Sensy
				/// </summary>
				private static MatchCollection GetSensyWords(MAPI.NET.Mime.Message message)
				{
						// Builds the content text again and returns the matches. SensyCheckMail
						// reads each match's "keyword" group.
						return Data.DataUtil.GetSensyWords(GetMailContent(message));
				}

				/// <summary>
				/// Loops through the BODYPART
				/// </summary>
				private static void PartToWriter(ref StringWriter writer, MAPI.NET.Mime.BodyPart part) 
				{
						// Writes this part's body text, skipping any part whose body cannot be
						// read as text. It then recurses into the child parts depth-first, so a
						// parent's text comes before its children's, and every call appends to the
						// same writer.
						try
						{
								writer.WriteLine(part.Body.ReadTextToEnd());
						}
						catch{}

						foreach(MAPI.NET.Mime.BodyPart body in part.BodyParts)
						{
								PartToWriter(ref writer, body);
						}
				}

				/// <summary>
				/// Gets list of messages hold in queue
				/// </summary>
				private static Hashtable spool = new Hashtable();

				/// <summary>
				/// Marks the mails SensyCheck sends itself, so they pass when they come back through the
				/// sink; made anew for each run, so no sender can know it beforehand
				/// </summary>
				private static readonly string replyMark = Guid.NewGuid().ToString();

				/// <summary>
				/// Gets the SensySpool
				/// </summary>
				private static DirectoryInfo GetSensySpool(string directory)
				{
						// Runs under the spool lock so the purge and reload do not interleave with
						// the adds and removes in SensyCheckMail.
						DirectoryInfo info = new DirectoryInfo(directory);
						lock(spool.SyncRoot)
						{
								if(!info.Exists)
										info.Create();

								FileInfo[] infos = info.GetFiles();

								foreach(FileInfo file in infos)
								{
										// Files last written more than 14 days ago are removed
										// from disk and from spool, so a request left unanswered
										// that long is dropped. A file written 15 days ago has
										// TotalDays of about 15 and is deleted, while one written
										// 13 days ago is kept. Removing an absent key from a
										// Hashtable does nothing, so files never loaded are
										// deleted without error.
										TimeSpan span = DateTime.Now - file.LastWriteTime;

										// delete files older then 2 weeks
										if(span.TotalDays>14)
										{
												file.Delete();
												spool.Remove(file.Name);
										}
										else
										{
												// Files already indexed keep their existing
												// FileInfo. New ones, such as those left by an
												// earlier process, are added under their file name,
												// which is the GUID string.
												if(!spool.ContainsKey(file.Name))
														spool.Add(file.Name,file);
										}
								}

						}

						return info;
				}

				/// <summary>
				/// Takes a spool key, not a path, and returns the stored message text.
				/// SensyCheckMail only calls it after finding the key in spool, and the lock keeps
				/// the table from changing during the lookup.
				/// </summary>
				private static string ReadFile(string file)
				{
						string readout = "";

						lock(spool.SyncRoot)
						{
								FileInfo info = (FileInfo)spool[file];

								StreamReader reader = info.OpenText();

								readout = reader.ReadToEnd();

								reader.Close();
						}

						return readout;
				}



		}
}
