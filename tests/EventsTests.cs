/*
 * Drives the transport sinks directly with MailMsg objects built from raw message text and checks
 * what they leave behind: the rewritten content, the message status, the sink log and the archive
 * folder. Categorize runs the post-categorize sink, expects its ArgumentException and parses the
 * content the sink wrote. The installer test checks the external tool calls in the order they are
 * logged.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Text;
using DraviVex.Core.Data;
using DraviVex.Events;
using MAPI.NET.Mime;
using Microsoft.Exchange.Transport.EventInterop;
using Xunit;
using Status = Microsoft.Exchange.Transport.EventWrappers.Message.MessageStatusEnum;

namespace DraviVex.Tests
{
	/// <summary>
	/// The sinks as the SMTP service calls them. Their closing Marshal.ReleaseComObject throws
	/// ArgumentException here, after their work.
	/// </summary>
	[Collection("Core")]
	public class EventsTests
	{
		/// <summary>
		/// Asking for CoreFixture makes xUnit set up the shared data service and settings before
		/// these tests run.
		/// </summary>
		public EventsTests(CoreFixture fixture)
		{
		}

		static MailMsg Msg(string content, string senderX500, params MailMsgRecipient[] recipients)
		{
			Message mail = new Message(content);
			// The bytes use Encoding.Default and the subject is parsed from the same text, so the
			// MailMsg fields agree with its content.
			MailMsg msg = new MailMsg { Content = Encoding.Default.GetBytes(content), SenderAddressX500 = senderX500, Rfc822MsgSubject = mail.Subject };
			msg.Recipients.AddRange(recipients);
			return msg;
		}

		static MailMsgRecipient To(string smtp, string x500 = null)
		{
			return new MailMsgRecipient { SMTPAddress = smtp, X500Address = x500 };
		}

		static string SampleMail
		{
			get { return File.ReadAllText(MapiNetTests.Data("sample.eml")); }
		}

		static Message Categorize(MailMsg msg)
		{
			// The exception comes after the sink's work, so the content read next is what the sink
			// left.
			Assert.Throws<ArgumentException>(() => new OnPostCategorize().OnMessagePostCategorize(msg, null, IntPtr.Zero));
			return new Message(msg.Content);
		}

		static string SinkLog
		{
			// The sink writes this log in the current directory, and the file grows across tests.
			get { return File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "DraviVexSink.log")); }
		}

		[Fact]
		public void RemoteMailFromInternalSenderIsBranded()
		{
			Message result = Categorize(Msg(SampleMail, "/o=Example/cn=Ann", To("dave@else.example")));
			// The sink stamps a DraviVex header with the settings version, and the To header keeps
			// the sample's address instead of the recipient list.
			Assert.Equal(LocalData.SessionSettings.version, result.Fields["DraviVex"].Value);
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
			Assert.Equal("bob@example.org", result.To[0].FullAddress);
		}

		[Fact]
		public void MailWithoutARecipientListKeepsItsTo()
		{
			MailMsg msg = Msg(SampleMail, "/o=Example/cn=Ann");
			msg.Recipients = null;
			Message result = Categorize(msg);
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
			Assert.Equal("bob@example.org", result.To[0].FullAddress);
		}

		[Fact]
		public void LastFirstRecipientAndAttachmentsAreKept()
		{
			Message result = Categorize(Msg(MapiNetTests.AttachmentMail, "/o=Example/cn=Ann", To("bob@bakery.example"), To("carl@coffee.example")));
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
			// Both recipients stay in To, the comma in the first display name does not split it,
			// and the attachment text survives.
			Assert.Equal(2, result.To.Count);
			Assert.Equal("Baker, Bob", result.To[0].DisplayName);
			Assert.Equal("Notes text", MapiNetTests.Attachment(result, "notes.txt"));
		}

		[Fact]
		public void Latin1MailKeepsItsBytes()
		{
			string mail = "From: ann@example.com\r\nTo: dave@else.example\r\nSubject: Menu\r\nContent-Type: multipart/alternative; boundary=\"a\"\r\n\r\n" +
				"--a\r\nContent-Type: text/plain; charset=\"iso-8859-1\"\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nCaf=E9\r\n" +
				"--a\r\nContent-Type: text/html; charset=\"iso-8859-1\"\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n<p>Caf=E9</p>\r\n--a--\r\n";
			// The quoted-printable Latin-1 byte must decode to é in the text body.
			MailMsg msg = Msg(mail, "/o=Example/cn=Ann", To("dave@else.example"));
			Message result = Categorize(msg);
			Assert.Contains("Caf\u00e9", result.TextBody);
			// The branded HTML writes it as an entity (HTMLEncoding).
			Assert.Contains("Caf&#233;", result.HTMLBody);
		}

		[Fact]
		public void MailWithTheHeaderIsRestoredNotBranded()
		{
			// A mail that already has the DraviVex header gets To and CC back from DraviVexTo and
			// DraviVexCC and no template.
			string mail = "DraviVex: 3.0\r\nDraviVexTo: bob@example.org, carol@example.net\r\nDraviVexCC: dan@example.net\r\n" + SampleMail;
			Message result = Categorize(Msg(mail, "/o=Example/cn=Ann", To("dave@else.example")));
			Assert.Equal(2, result.To.Count);
			Assert.Equal("carol@example.net", result.To[1].FullAddress);
			Assert.Equal("dan@example.net", result.Fields["CC"].Value);
			Assert.DoesNotContain("Campaign", result.HTMLBody);
		}

		[Fact]
		public void InternalMailToLocalMailboxIsSentAgain()
		{
			// A recipient with an X500 address is a local mailbox: the sink marks the message
			// delivered and commits it.
			MailMsg msg = Msg(SampleMail.Replace("Subject:", "CC: erin@example.com\r\nSubject:"), "/o=Example/cn=Ann", To("frank@example.com", "/o=Example/cn=Frank"));
			Categorize(msg);
			Assert.Equal(Status.Delivered, (Status)msg.MessageStatus);
			Assert.True(msg.Committed);
			// The branded copy goes out through Message.Send, which ends at SendPickup here.
			string log = SinkLog;
			Assert.Contains("RecipientList Set To:frank@example.com", log);
			// Each search starts at the last occurrence of the previous entry, which requires this
			// order in the latest part of the log.
			Assert.Contains("LOCAL:SEND", log.Substring(log.LastIndexOf("RecipientList Set To:frank")));
			Assert.Contains("SendPickup", log.Substring(log.LastIndexOf("LOCAL:SEND")));
		}

		[Fact]
		public void DisabledSinkLeavesTheMailAlone()
		{
			CoreFixture.SetSetting("Enabled", "False");
			try
			{
				MailMsg msg = Msg(SampleMail, "/o=Example/cn=Ann", To("dave@else.example"));
				// The transport's objects are released all the same; the release throws here.
				Assert.Throws<ArgumentException>(() => new OnPostCategorize().OnMessagePostCategorize(msg, null, IntPtr.Zero));
				// With the sink disabled the content is byte for byte what went in.
				Assert.Equal(SampleMail, Encoding.Default.GetString(msg.Content));
				Assert.Throws<ArgumentException>(() => new OnTransportSubmission().OnMessageSubmission(msg, null, IntPtr.Zero));
			}
			finally
			{
				CoreFixture.SetSetting("Enabled", "True");
				LocalData.Current.LoadSettings();
			}
		}

		[Fact]
		public void SensitiveRemoteMailGoesThroughSensyCheckFirst()
		{
			Message result = Categorize(Msg(SampleMail.Replace("Hello Bob", "Top secret: Bob").Replace("Subject: Quarterly figures", "Subject: top secret"),
				"/o=Example/cn=Ann", To("dave@else.example")));
			string log = SinkLog;
			// Searching from the last subject entry limits the check to this message's part of the
			// log.
			Assert.Contains("SENSYCHECK ERROR", log.Substring(log.LastIndexOf("Rfc822MsgSubject:")));
			// SensyCheck could not hold it (its notification cannot be sent here), so it is branded.
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
		}

		[Fact]
		public void SubmittedMailIsArchived()
		{
			string folder = Directory.CreateDirectory(Environment.SystemDirectory + "\\DraviVex\\Archive").FullName;
			int before = Directory.GetFiles(folder).Length;
			// A null sender is enough for the submission sink; one more file in the archive folder
			// shows it archived the mail.
			Assert.Throws<ArgumentException>(() => new OnTransportSubmission().OnMessageSubmission(Msg(SampleMail, null), null, IntPtr.Zero));
			Assert.Equal(before + 1, Directory.GetFiles(folder).Length);
		}

		[Fact]
		public void InstallerRunsTheRegistrationTools()
		{
			string target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			string tools = Path.Combine(Environment.GetEnvironmentVariable("DRAVIVEX_RUN"), "windows-tools.log");
			File.Delete(tools);
			// An empty type library is written so uninstall has a file to delete.
			File.WriteAllText(Path.Combine(target, "DraviVex.Events.tlb"), "");
			DraviVex.Events.Installer installer = new DraviVex.Events.Installer();
			installer.Context = new InstallContext();
			installer.Context.Parameters["targetdir"] = target;
			installer.Install(new Hashtable());
			installer.Uninstall(new Hashtable());
			installer.Rollback(new Hashtable());

			string[] calls = File.ReadAllLines(tools);
			// Install registers the assembly and the sink, uninstall removes both and runs
			// iisreset.exe, and rollback repeats the uninstall's three calls, which the next check
			// compares.
			Assert.Equal(new[] {
				"regasm.exe\tDraviVex.Events.dll /codebase /tlb:DraviVex.Events.tlb\t" + target,
				"cscript.exe\tsmtpreg.vbs /add 1 OnPostCategorize DraviVexPC DraviVex.Events.OnPostCategorize \t" + target,
				"cscript.exe\tsmtpreg.vbs /remove 1 OnPostCategorize DraviVexPC\t" + target,
				"regasm.exe\t/u DraviVex.Events.dll\t" + target,
				"iisreset.exe\t\t" + target }, calls.Take(5));
			Assert.Equal(calls.Skip(2).Take(3), calls.Skip(5));
			Assert.False(File.Exists(Path.Combine(target, "DraviVex.Events.tlb")));
		}
	}
}
