using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MAPI.NET
{
	/// <summary>
	/// Implments a Debug Logger.
	/// </summary>
	public class DebugLogger
	{
		private string fileName = null;
		public string FileName
		{
			set {fileName = value;}
			get {return fileName;}
		}

		/// <summary>
		/// Initialize a new Debug Logger
		/// </summary>
		public DebugLogger(string fileName)
		{
			this.fileName = fileName;
		}

		/// <summary>
		/// Writes an error and its exception to the Application event log, source "MAPI.NET".
		/// </summary>
		public static void LogErrorToEventLog(string message, Exception exception)
		{
			try
			{
				EventLog.WriteEntry("MAPI.NET", message + "\r\n" + exception, EventLogEntryType.Error);
			}
			catch (Exception)
			{
				// Logging must not fail the caller, which is already handling an error.
			}
		}

		private StreamWriter streamWriter = null;
		/// <summary>
		/// Logs data to a debug file.
		/// </summary>
		/// <param name="data">Data to log to a file.</param>
		public void LogToFile( string data )
		{
			// The lock is taken on this instance, so concurrent calls on one logger write whole
			// lines one at a time; separate loggers on the same file do not share it.
			Monitor.Enter(this);
			try
			{
				if ( this.fileName != null )
				{
					if (streamWriter != null)
					{
						streamWriter.Close();
						streamWriter = null;
					}
					// The file is reopened and closed on every call, so no handle stays open
					// between calls and the file can be read or moved while the logger is idle.
					streamWriter = File.AppendText(this.fileName);
					streamWriter.WriteLine(DateTime.Now.ToString() + " - " + data);
					streamWriter.Flush();
					streamWriter.Close();
					streamWriter = null;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}
}
