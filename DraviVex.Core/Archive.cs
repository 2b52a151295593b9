using System;
using System.IO;
using MAPI.NET;

namespace DraviVex.Core
{
	/// <summary>
	/// Keeps a copy of each submitted message, as SensyCheck keeps its spool, in
	/// SystemDirectory\DraviVex\Archive.
	/// </summary>
	public sealed class Archive
	{
		public static void MessageReceived(MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			DirectoryInfo folder = new DirectoryInfo(Environment.SystemDirectory + "\\DraviVex\\Archive");
			if (!folder.Exists)
				folder.Create();
			FileInfo file = new FileInfo(folder.FullName + "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".eml");
			StreamWriter writer = file.CreateText();
			writer.Write(message.ToString());
			writer.Close();
			logger.LogToFile("Message archived: " + file.FullName);
		}
	}
}
