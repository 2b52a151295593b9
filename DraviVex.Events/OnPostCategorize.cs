/*
 * Runs after categorization for each message in the SMTP transport. Inside a lock on the shared
 * LocalData instance it reloads settings and, only when enabled, sorts the message by local or
 * external delivery and internal or external sender, then parses its raw content as MIME. Outgoing
 * mail that SensyCheck flags is marked Delivered. Mail without a "DraviVex" header is stamped, has
 * its To set to the transport recipients for Templates.TransformMessage, and is then either
 * re-sent as a new message or written back. Mail that already has the header gets To and CC
 * restored from its saved fields.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Transport.EventInterop;
using Microsoft.Exchange.Transport.EventWrappers;
using MAPI.NET;
using DraviVex.Core;

namespace DraviVex.Events
{
	/// <summary>
	/// OnPostCategorize Event Sink that implements the IMailTransportOnPostCategorize interface.
	/// </summary>
	[GuidAttribute("B6A20208-03E9-4D6B-9AFE-59E3487C1B8B"),
	ComVisible(true)]
	public class OnPostCategorize : SinkBase, IMailTransportOnPostCategorize
	{
		private DebugLogger logger = new DebugLogger("DraviVexSink.log");
		
		public OnPostCategorize() {}

		#region IMailTransportOnPostCategorize Members

		public void OnMessagePostCategorize(MailMsg pIMailMsg, IMailTransportNotify pINotify, IntPtr pvNotifyContext)
		{
			// OnTransportSubmission locks the same LocalData.Current object, so the handlers of
			// the two sinks do not overlap, and the settings reload runs under that lock.
			lock (DraviVex.Core.Data.LocalData.Current)
			{
				// Settings are reloaded on every message, so the enabled flag and the version
				// below reflect the current stored values.
				DraviVex.Core.Data.LocalData.Current.LoadSettings();
				if (DraviVex.Core.Data.LocalData.SessionSettings.enabled)
				{
					logger.LogToFile("----------------------------------------");
					logger.LogToFile("OnMessagePostCategorize");
					logger.LogToFile("----------------------------------------");
					logger.LogToFile("DraviVex is Enabled");

					Message message = new Message(pIMailMsg);
					try
					{
						// Messages already marked Delivered are skipped, and this branch itself
						// sets that status after a SensyCheck abort or a local re-send.
						if (message.MessageStatus != Message.MessageStatusEnum.Delivered)
						{							
							bool bLocalDelivery = false;
							bool bSentInternally = false;
							try
							{
								// Only the first recipient decides: if it has no X500 address the
								// delivery is external, otherwise it is local. For example, with
								// two recipients where the first has no X500 address, the delivery
								// is external even if the second is local.
								if (message.Recips != null && message.Recips.Count > 0 && ((message.Recips[0].X500Address == null || message.Recips[0].X500Address == "")))
								{
									logger.LogToFile("External Delivery");
									logger.LogToFile("Rfc822ToAddress:" + message.Rfc822ToAddress);
								}
								else if (message.Recips != null && message.Recips.Count > 0) 
								{
									bLocalDelivery = true;
									logger.LogToFile("Local Delivery");
								}
								else 
								{
									logger.LogToFile("Recipients is Null or 0");
									logger.LogToFile("Possible External Delivery");
									logger.LogToFile("Rfc822ToAddress:" + message.Rfc822ToAddress);
								}
							}
							catch
							{
								// If reading the recipients throws, bLocalDelivery stays false, so
								// the message takes the external path, including SensyCheck.
								logger.LogToFile("Get Recipients Failed");
								logger.LogToFile("Possible External Delivery");
								logger.LogToFile("Rfc822ToAddress:" + message.Rfc822ToAddress);
							}

							// A sender with no X500 address counts as external. Only an internal
							// sender with local delivery sets bSentInternally, and that flag
							// selects the re-send path further down.
							if (message.SenderAddressX500 == null || message.SenderAddressX500 == "") 
							{
								if (bLocalDelivery) 
								{
									logger.LogToFile("Incoming Mail - From External");
								}
								else 
								{
									logger.LogToFile("Outgoing Mail - From External");
								}
							}
							else
							{
								if (bLocalDelivery) 
								{
									logger.LogToFile("Incoming Mail - From Internal");
									bSentInternally = true;
								}
								else 
								{
									logger.LogToFile("Outgoing Mail - From Internal");
								}
								logger.LogToFile("Rfc822FromAddress:" + message.Rfc822FromAddress);
							}

							if (message.Rfc822MsgSubject != null) 
							{
								logger.LogToFile("Rfc822MsgSubject:" + message.Rfc822MsgSubject);
							}

							// These reads are wrapped so that a failure loses only the log line
							// and not the whole message.
							try{logger.LogToFile("MessageStatus:" + message.MessageStatus);}catch{}
							try{logger.LogToFile("MsgClass:" + message.MsgClass);}catch{}
							logger.LogToFile("-------- Message Received --------");
							
							// The entire content is read from offset 0. The write-backs below
							// replace it from offset 0 with the re-serialized MIME text.
							uint ulDataSize = message.GetContentSize();
							byte[] ulpData  = message.ReadContent(0,ulDataSize);
							MAPI.NET.Mime.Message mimeMail = new MAPI.NET.Mime.Message(ulpData);
							logger.LogToFile("IS TNEF Message:" + mimeMail.IsTNEFPart.ToString());

							#region Sensy Check

							// SensyCheck runs only for non-local deliveries, so local mail always
							// skips the abort branch.
							bool bResult = false;
							if (!bLocalDelivery) 
							{
								bResult = SensyCheck.SensyCheckMail(mimeMail, logger);
							}
							
							#endregion
							if (bResult) 
							{
								logger.LogToFile("--- MAIL ABORTED BY SensyCheck ---");
								message.MessageStatus = Message.MessageStatusEnum.Delivered;
								message.Commit();
							}
							else if (mimeMail.Fields["DraviVex"].Value == null)
							{
								// A missing DraviVex header means the message has not been stamped
								// yet, so it is transformed here.
								logger.LogToFile("DraviVex Header is: NULL");

								// The version falls back to "v3.1" when the setting is null or
								// empty.
								string version = "v3.1";
								if (DraviVex.Core.Data.LocalData.SessionSettings.version != null) 
								{
									if (DraviVex.Core.Data.LocalData.SessionSettings.version != "") 
									{
										version = DraviVex.Core.Data.LocalData.SessionSettings.version;
									}
								}
								mimeMail.Fields["DraviVex"].Value = version;

								logger.LogToFile("From:" + mimeMail.From.FullAddress);
								if (mimeMail.To.Count > 0)
								{
									logger.LogToFile("To:" + mimeMail.To[0].FullAddress);
								}
								
								string addressList = "";
								// This joins the transport's SMTP addresses with commas. For
								// example, the recipients a@x and b@y give "a@x,b@y", because a
								// comma is added only before the last index.
								for (uint i=0; message.Recips != null && i < message.Recips.Count; i++)
								{
									addressList += message.Recips[i].SMTPAddress;
									if (i < message.Recips.Count-1) 
									{
										addressList += ",";
									}
								}
								// The original To is kept so that both branches after the
								// transform can put it back.
								string oldTo = mimeMail.To.ToString();
								// Without recipients from the transport the mail keeps its own To.
								if (addressList != "")
								{
									mimeMail.To = new AddressList(addressList);
								}
								logger.LogToFile("RecipientList Set To:" + addressList);
								
								#region transform & send

								// If the transform returns false, neither branch below runs, so
								// the content stays unchanged apart from being read.
								bool bTransformResult = Templates.TransformMessage(mimeMail, logger);
								
								#endregion
								if (bTransformResult && bSentInternally) 
								{
									#region modify recips in dravivexto, dravivexcc and inject message into the mail stream

									// The original CC and To move into DraviVexCC and DraviVexTo
									// so the header-present branch below can restore them.
									string sCC = "";																	
									if (mimeMail.Fields.ContainsKey("CC"))
									{
										sCC = mimeMail.Fields["CC"].Value;
										mimeMail.Fields.Remove(mimeMail.Fields["CC"]);
									}
									
									mimeMail.Fields["DraviVexTo"].Value = oldTo;
									if (sCC != null && sCC.Trim() != "") 
									{
										mimeMail.Fields["DraviVexCC"].Value = sCC;
									}

									logger.LogToFile("LOCAL:SEND");	
									// The original message is marked Delivered and committed, and
									// the transformed copy is then sent. That copy carries the
									// DraviVex header, so it takes the restore branch rather than
									// being transformed again.
									message.MessageStatus = Message.MessageStatusEnum.Delivered;											
									message.Commit();					
									mimeMail.Send();

									#endregion
								}
								else if (bTransformResult)
								{
									#region restore old header and inject message into the mail stream
									logger.LogToFile("REMOTE:WRITECONTENT");
									// For mail that is not internal-to-local, the original To is
									// restored before the content is overwritten. The bytes use
									// Encoding.Default, and ulDataSize receives the written
									// length.
									mimeMail.To = new AddressList(oldTo);
									string sMimeMail = mimeMail.ToString();
									ulpData = System.Text.Encoding.Default.GetBytes(sMimeMail);
									message.WriteContent(0, (uint)ulpData.Length, out ulDataSize, ulpData);
									#endregion
								}
							}
							else
							{
								#region restore old header and inject message into the mail stream
								// DraviVexTo and DraviVexCC restore To and CC only when they are
								// present. The saved fields themselves stay in the rewritten
								// content.
								logger.LogToFile("DraviVex Header is: " + mimeMail.Fields["DraviVex"].Value);
								logger.LogToFile("RESENT:WRITECONTENT - Receivers Patch");
								if (mimeMail.Fields.ContainsKey("DraviVexTo")) 
								{
									mimeMail.To = new AddressList(mimeMail.Fields["DraviVexTo"].Value);
								}
								if (mimeMail.Fields.ContainsKey("DraviVexCC")) 
								{
									mimeMail.Fields["CC"].Value = mimeMail.Fields["DraviVexCC"].Value;
								}

								string sMimeMail = mimeMail.ToString();
								ulpData = System.Text.Encoding.Default.GetBytes(sMimeMail);
								message.WriteContent(0, (uint)ulpData.Length, out ulDataSize, ulpData);
								#endregion
							}
						}
					}
					catch (Exception ex) 
					{
						// Errors go to the file log with their stack trace and then to the event
						// log. A failure to write the event log is caught and noted in the file
						// instead.
						logger.LogToFile("Error: Exception Occured - " + ex.Message + "\r\nSTACK: " + ex.StackTrace);
						try
						{
							DebugLogger.LogErrorToEventLog("Sink Exception", ex);
						}
						catch 
						{
							logger.LogToFile("Error: Could not write to EventLog");
						}
					}
					finally
					{
						// The COM references to the transport's message and notify objects are
						// released whether processing succeeded or threw.
						if (pIMailMsg != null) 
						{
							Marshal.ReleaseComObject(pIMailMsg);
						}
						if (pINotify != null) 
						{
							Marshal.ReleaseComObject(pINotify);
						}
					}
					logger.LogToFile("----------------------------------------");
					logger.LogToFile("DONE");
					logger.LogToFile("----------------------------------------");

				}
				else
				{
					// The transport's objects are released when the sink does no work too.
					if (pIMailMsg != null) 
					{
						Marshal.ReleaseComObject(pIMailMsg);
					}
					if (pINotify != null) 
					{
						Marshal.ReleaseComObject(pINotify);
					}
				}
			}
		}
		#endregion
	}
}
