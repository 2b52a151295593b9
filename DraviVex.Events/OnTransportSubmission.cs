/*
 * Handles message submission under the same LocalData lock as the post-categorize sink: it reloads
 * settings and, only when enabled, reads the full message content. For messages not yet marked
 * Delivered it parses the content as MIME and passes it to Archive.MessageReceived. The content is
 * never written back, and the COM message and notify objects are released whether or not the sink
 * is enabled.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Transport.EventInterop;
using Microsoft.Exchange.Transport.EventWrappers;
using MAPI.NET;
using DraviVex.Core;

namespace DraviVex.Events
{
	/// <summary>
	/// OnTransportSubmission Event Sink that implements the IMailTransportSubmission interface.
	/// </summary>
	[GuidAttribute("1A0230B0-015D-45c4-B9A5-307C067BCF56"),
		ComVisible(true)]
	public class OnTransportSubmission : SinkBase, IMailTransportSubmission
	{
		private DebugLogger logger = new DebugLogger("DraviVexSink.log");
		
		public OnTransportSubmission() {}

		#region IMailTransportSubmission Members

		public void OnMessageSubmission(MailMsg pIMailMsg, IMailTransportNotify pINotify, IntPtr pvNotifyContext)
		{
			// Locking the object shared with OnPostCategorize keeps the settings reload and
			// archiving from overlapping with that sink's handling.
			lock (DraviVex.Core.Data.LocalData.Current)
			{
				DraviVex.Core.Data.LocalData.Current.LoadSettings();
				if (DraviVex.Core.Data.LocalData.SessionSettings.enabled)
				{
					logger.LogToFile("----------------------------------------");
					logger.LogToFile("OnMessageSubmission");
					logger.LogToFile("----------------------------------------");
					logger.LogToFile("DraviVex is Enabled");

					try
					{
						Message message = new Message(pIMailMsg);

						// The content is read before the status check, so messages marked
						// Delivered are read as well, even though they are not archived.
						uint ulDataSize = message.GetContentSize();
						byte[] abData = message.ReadContent(0, ulDataSize);
						if (message.MessageStatus != Message.MessageStatusEnum.Delivered) 
						{
							logger.LogToFile("-------- Message Received --------");
							
							MAPI.NET.Mime.Message mimeMail = new MAPI.NET.Mime.Message(abData);
							Archive.MessageReceived(mimeMail, logger);
						}
					}
					catch (Exception ex) 
					{
						// Unlike the post-categorize sink, only the exception message is written
						// to the file log, without the stack trace.
						logger.LogToFile("Error: Exception Occured - " + ex.Message);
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
						// The release runs even when reading or archiving throws.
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
					logger.LogToFile("----------------------------------------");				}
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
