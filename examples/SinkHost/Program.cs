using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Exchange.Transport.EventInterop;
using MAPI.NET;

// Host example: does the SMTP service's part for the DraviVex sinks, and Windows Installer's part
// for their Installer.
//   SinkHost categorize MAIL.eml SENDER_X500|- RECIPIENT[=X500] ...   (OnPostCategorize)
//   SinkHost submit MAIL.eml                                          (OnTransportSubmission)
//   SinkHost install|uninstall|rollback TARGETDIR                     (DraviVex.Events.Installer)
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: SinkHost categorize MAIL.eml SENDER_X500|- RECIPIENT[=X500] ... | submit MAIL.eml | install|uninstall|rollback TARGETDIR");
			return 2;
		}
		switch (args[0])
		{
			case "install":
			case "uninstall":
			case "rollback":
				DraviVex.Events.Installer installer = new DraviVex.Events.Installer();
				installer.Context = new InstallContext();
				installer.Context.Parameters["targetdir"] = Path.GetFullPath(args[1]);
				if (args[0] == "install") installer.Install(new Hashtable());
				else if (args[0] == "uninstall") installer.Uninstall(new Hashtable());
				else installer.Rollback(new Hashtable());
				Console.WriteLine(args[0] + " done in " + installer.Context.Parameters["targetdir"]);
				return 0;
		}

		byte[] content = File.ReadAllBytes(args[1]);
		MAPI.NET.Mime.Message mail = new MAPI.NET.Mime.Message(content);
		MailMsg msg = new MailMsg();
		msg.Content = content;
		msg.Rfc822FromAddress = mail.From.FullAddress;
		msg.Rfc822ToAddress = mail.To.ToString();
		msg.Rfc822MsgSubject = mail.Subject;
		msg.MsgClass = "IPM.Note";
		if (args.Length > 2 && args[2] != "-")
			msg.SenderAddressX500 = args[2];
		for (int i = 3; i < args.Length; i++)
		{
			string[] recipient = args[i].Split(new[] { '=' }, 2);
			msg.Recipients.Add(new MailMsgRecipient { SMTPAddress = recipient[0], X500Address = recipient.Length > 1 ? recipient[1] : null });
		}

		try
		{
			if (args[0] == "submit")
				new DraviVex.Events.OnTransportSubmission().OnMessageSubmission(msg, null, IntPtr.Zero);
			else
				new DraviVex.Events.OnPostCategorize().OnMessagePostCategorize(msg, null, IntPtr.Zero);
		}
		catch (ArgumentException e)
		{
			// The sinks release the message with Marshal.ReleaseComObject, which Mono refuses for a
			// managed object; the SMTP service would take this as the sink's failing HRESULT.
			Console.WriteLine("(the sink's ReleaseComObject failed after its work: " + e.Message + ")");
		}
		Console.WriteLine("Status: " + (Microsoft.Exchange.Transport.EventWrappers.Message.MessageStatusEnum)msg.MessageStatus + (msg.Committed ? ", committed" : ""));
		Console.WriteLine("--- content");
		Console.WriteLine(System.Text.Encoding.Default.GetString(msg.Content));
		return 0;
	}
}
