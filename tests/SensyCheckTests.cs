/*
 * Runs mails through SensyCheck.SensyCheckMail and judges each outcome from the DebugLogger file:
 * every check writes a marker line, and a mail that reaches a notification logs an error naming
 * SendPickup. The tests cover the sensitive-phrase check, senders and recipients that skip it, the
 * reply mark, an approval reply for a spooled mail and the copy Archive.MessageReceived keeps.
 */
using System;
using System.IO;
using System.Linq;
using DraviVex.Core;
using DraviVex.Core.Data;
using MAPI.NET;
using MAPI.NET.Mime;
using Xunit;

namespace DraviVex.Tests
{
	/// <summary>
	/// SensyCheck's notifications end in Message.Send, which cannot run here (the IIS metabase):
	/// a mail that reaches a notification shows SendPickup in the logged error.
	/// </summary>
	[Collection("Core")]
	public class SensyCheckTests
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets a fresh temporary file, and
		/// counts in a test include every earlier Check in that test only.
		/// </summary>
		private readonly string logFile = Path.GetTempFileName();

		/// <summary>
		/// The fixture parameter only ties the class to the Core collection's shared setup; nothing
		/// is stored.
		/// </summary>
		public SensyCheckTests(CoreFixture fixture)
		{
		}

		string Check(string from, string to, string body, string headers = "", string subject = "Figures")
		{
			Message msg = new Message("From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\n" + headers + "Content-Type: text/plain\r\n\r\n" + body + "\r\n");
			// SensyCheckMail is expected to return false for every mail these tests build; the
			// whole log is returned for the caller to inspect.
			Assert.False(SensyCheck.SensyCheckMail(msg, new DebugLogger(logFile)));
			return File.ReadAllText(logFile);
		}

		[Fact]
		public void SensitivePhraseStartsTheApproval()
		{
			// A mark that is not this run's own is no pass.
			string log = Check("ann@example.com", "dave@else.example, ceo@example.com", "This is top  secret.", "sensireplyv: F849E00B-ECAA-410e-AB14-A0D05F172787\r\n");
			Assert.Contains("SENSYCHECK ERROR", log);
			Assert.Contains("SendPickup", log);
			// The phrase is found when plain spaces separate the words but not when a hyphen joins
			// them.
			Assert.True(DataUtil.ContainsSensyWords("a top secret plan"));
			Assert.False(DataUtil.ContainsSensyWords("a top-level secret"));
		}

		[Fact]
		public void ExcludedAndMarkedMailPasses()
		{
			Check("ceo@example.com", "dave@else.example", "top secret");
			Check("ann@example.com", "ceo@example.com, x@trusted.example", "top secret");
			// The private static replyMark is read by reflection so that the header carries this
			// run's own mark.
			string mark = (string)typeof(SensyCheck).GetField("replyMark", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
			Check("ann@example.com", "dave@else.example", "top secret", "sensireplyv: " + mark + "\r\n");
			string log = Check("ann@example.com", "dave@else.example", "nothing to see");
			Assert.DoesNotContain("SENSYCHECK ERROR", log);
			// One marker line per Check call: four mails give four lines.
			Assert.Equal(4, log.Split('\n').Count(l => l.Contains("<--Sensyd-->")));
		}

		[Fact]
		public void ApproveReplyResendsTheHeldMail()
		{
			string id = Guid.NewGuid().ToString();
			// The held mail is stored in the spool under its id; the reply is addressed to that id
			// at the reply domain, with APPROVE as its subject.
			string spool = Directory.CreateDirectory(Environment.SystemDirectory + "\\DraviVex\\SensyMailSpool").FullName;
			File.WriteAllText(Path.Combine(spool, id), "From: ann@example.com\r\nTo: dave@else.example\r\nSubject: Held\r\n\r\ntop secret\r\n");
			string log = Check("approver@example.com", id + "@sensimail.reply", "ok", "", "APPROVE");
			Assert.Contains("APPROVED", log);
			Assert.Contains("SendPickup", log);
		}

		[Fact]
		public void ArchiveKeepsACopy()
		{
			string folder = Directory.CreateDirectory(Environment.SystemDirectory + "\\DraviVex\\Archive").FullName;
			int before = Directory.GetFiles(folder).Length;
			Message msg = MapiNetTests.Load("sample.eml");
			Archive.MessageReceived(msg, new DebugLogger(logFile));
			// The newest file in the archive folder is taken as the copy just written.
			string copy = Directory.GetFiles(folder).OrderBy(File.GetLastWriteTime).Last();
			Assert.Equal(before + 1, Directory.GetFiles(folder).Length);
			Assert.Equal("Quarterly figures", new Message(File.ReadAllBytes(copy)).Subject);
		}
	}
}
