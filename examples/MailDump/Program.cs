using System;
using System.IO;
using MAPI.NET;
using MAPI.NET.Mime;

// Library example: prints an .eml file's subject, addresses, bodies and attachments,
// TNEF (winmail.dat) ones included.
class Program
{
	static void Main(string[] args)
	{
		Message msg = new Message(File.ReadAllBytes(args[0]));
		Console.WriteLine("Subject: " + msg.Subject);
		Console.WriteLine("From:    " + msg.From);
		Console.WriteLine("To:      " + msg.To);
		Console.WriteLine("Type:    " + msg.MessageType + (msg.IsTNEFPart ? " (TNEF)" : ""));
		Console.WriteLine("--- text\n" + msg.TextBody);
		Console.WriteLine("--- html\n" + msg.HTMLBody);
		Console.WriteLine("--- rtf\n" + msg.RTFBody);
		Print(msg);
	}

	/// <summary>
	/// Walks the part tree depth first; a TNEF part lists the attachments inside its TNEF message,
	/// and any other part counts as an attachment when it has a file name or a Content-ID.
	/// </summary>
	static void Print(BodyPart part)
	{
		if (part.IsTNEFPart)
		{
			foreach (TNEFAttachment attachment in part.GetTNEFMessage().Attachments)
			{
				TNEFAttribute title = attachment.GetAttribute(AttributeID.attAttachTitle);
				// The title comes as raw bytes; an attachment without one prints as (no name).
				string name = title == null ? "(no name)" : Utils.BuildString((byte[])title.Value, 0, ((byte[])title.Value).Length);
				Console.WriteLine("TNEF attachment: " + name + ", " + attachment.RawData.Length + " bytes");
			}
		}
		else if (part.FileName != null || part.Fields.ContainsKey("Content-ID"))
		{
			Console.WriteLine("Attachment: " + (part.FileName ?? part.Fields["Content-ID"].Value) + ", " + part.ContentType + ", " + part.Body.Length + " bytes");
		}
		foreach (BodyPart child in part.BodyParts)
		{
			Print(child);
		}
	}
}
