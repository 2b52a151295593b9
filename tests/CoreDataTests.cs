/*
 * Checks how LocalData reads settings from the registry and how it loads, updates, saves and
 * reports the session data the shared fixture serves. Tests edit the fixture's data file and then
 * call LoadData, UpdateData or the private timer handler to see which changes reach
 * LocalData.Session. Dispose rebuilds the data file from its source and reloads it, so one test's
 * edits never reach the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DraviVex.Core.Data;
using Xunit;

namespace DraviVex.Tests
{
	[Collection("Core")]
	public class CoreDataTests : IDisposable
	{
		private readonly CoreFixture fixture;

		public CoreDataTests(CoreFixture fixture)
		{
			this.fixture = fixture;
		}

		public void Dispose()
		{
			// The reset has to come first so that LoadData reads the unedited file.
			fixture.ResetData();
			LocalData.Current.LoadData();
		}

		/// <summary>
		/// Evaluated on every access, so it always shows the session's current data object.
		/// </summary>
		static SessionData Data { get { return LocalData.Session.sessionData; } }

		[Fact]
		public void SettingsComeFromTheRegistry()
		{
			CoreFixture.SetSetting("StripHTML", "True");
			LocalData.Current.LoadSettings();
			Assert.True(LocalData.SessionSettings.stripHTML);
			Assert.True(LocalData.SessionSettings.enabled);
			Assert.Equal("Example", LocalData.SessionSettings.company);
			// 600 is the DataTimer value the fixture writes to the registry.
			Assert.Equal(600, LocalData.SessionSettings.dataTimer);
			Assert.Equal("3.0 [Core v1.0.0.0]", LocalData.SessionSettings.version);
			CoreFixture.SetSetting("StripHTML", "False");

			// Without a DataFilePath the data file lies in the data folder.
			string dataFile = LocalData.SessionSettings.dataFilePath;
			// Deleting DataFilePath and constructing a new LocalData shows the default path under
			// the system directory; the finally block writes the fixture's path back and reloads.
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DraviVex", true))
				key.DeleteValue("DataFilePath");
			try
			{
				new LocalData();
				Assert.Equal(Environment.SystemDirectory + @"\DraviVex\Data\LocalData.dat", LocalData.SessionSettings.dataFilePath);
			}
			finally
			{
				CoreFixture.SetSetting("DataFilePath", dataFile);
				LocalData.Current.LoadSettings();
			}
		}

		[Fact]
		public void LoadDataFillsTheSession()
		{
			// Two keywords for company C1, a phrase with its two addresses, and exclusions that
			// match an address regardless of case or any address in a listed domain.
			Assert.Equal(2, ((Hashtable)Data.keywords["C1"]).Count);
			Assert.Equal(new object[] { "approver@example.com", "boss@example.com" }, (object[])Data.sensyPhrases["top secret"]);
			Assert.True(DataUtil.SensiExclude("CEO@example.com"));
			Assert.True(DataUtil.SensiExclude("anyone@trusted.example"));
			Assert.False(DataUtil.SensiExclude("bob@example.com"));
			Assert.Equal(new object[] { "noreply@partner.example", "excluded.example" }, Data.toExcludeList.ToArray());
			Assert.Equal(4, Data.templates.Count);
			Assert.Equal("Partner", ((MessageTemplate)Data.templates["200"]).TextHeader);
			Assert.Equal("100", Data.fromList["example.com"]);
			// Several campaigns on one receiver domain are kept as a comma-separated string,
			// sorted here so the check ignores their order.
			Assert.Equal(new[] { "300", "400" }, new SortedSet<string>(Data.toList["multi.example"].ToString().Split(',')));
			Assert.NotNull(Data.templatesUpdated);
		}

		[Fact]
		public void UpdateDataFetchesOnlyWhatChanged()
		{
			// Both lists change, but only the keywords say so.
			fixture.EditData("word=\"gadget\"", "word=\"gizmo\"");
			fixture.EditData("<exclusion id=\"1\" address=\"ceo@example.com\"/>", "<exclusion id=\"1\" address=\"cfo@example.com\"/>");
			fixture.EditData("<keywords changed=\"2012-05-01T00:00:00\">", "<keywords changed=\"2099-01-01T00:00:00\">");
			// Only a list whose changed stamp moved is fetched again, so the exclusion edit stays
			// unseen until its own stamp is moved below.
			LocalData.Current.UpdateData();
			// Keyword entries are object arrays keyed by id, with the word at index 1.
			Assert.Equal("gizmo", ((object[])((Hashtable)Data.keywords["C1"])["2"])[1]);
			Assert.True(DataUtil.SensiExclude("ceo@example.com"));

			fixture.EditData("<exclusions changed=\"2012-05-01T00:00:00\">", "<exclusions changed=\"2099-01-01T00:00:00\">");
			LocalData.Current.UpdateData();
			Assert.False(DataUtil.SensiExclude("ceo@example.com"));
			Assert.True(DataUtil.SensiExclude("cfo@example.com"));
		}

		[Fact]
		public void SaveThenLoadRestoresTheSession()
		{
			// Save writes the session to the data file path; after the templates are cleared, Load
			// brings them back from that file, XSL transform included.
			LocalData.Current.Save();
			Data.templates.Clear();
			LocalData.Current.Load();
			MessageTemplate template = (MessageTemplate)Data.templates["100"];
			Assert.Equal("www.example.com", template.TextFooter);
			Assert.NotNull(template.XslTransform);
		}

		[Fact]
		public void DataFileIsUsedWhenTheServiceIsDown()
		{
			// Saving first gives LoadData a current data file to fall back on once the service
			// process is killed; the finally block restarts it for the tests that follow.
			LocalData.Current.Save();
			fixture.StopService();
			try
			{
				Data.templates.Clear();
				LocalData.Current.LoadData();
				Assert.Equal(4, Data.templates.Count);
			}
			finally
			{
				fixture.StartService();
			}
		}

		[Fact]
		public void TimerRefreshesFromTheServiceOrTheDataFile()
		{
			// Timer_Elapsed is private, so it is found by reflection and invoked with a null
			// sender and null arguments.
			System.Reflection.MethodInfo elapsed = typeof(LocalData).GetMethod("Timer_Elapsed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			fixture.EditData("<header>Partner</header>", "<header>Partner 2</header>");
			// The campaigns stamp is moved along with the header so the refresh treats the
			// campaigns as changed.
			fixture.EditData("<campaigns changed=\"2012-05-01T00:00:00\">", "<campaigns changed=\"2099-01-01T00:00:00\">");
			elapsed.Invoke(LocalData.Current, new object[] { null, null });
			Assert.Equal("Partner 2", ((MessageTemplate)Data.templates["200"]).TextHeader);
			Assert.Equal("100", Data.fromList["example.com"]);

			// With DataFileOnly the timer reads the data file that the update saved.
			CoreFixture.SetSetting("DataFileOnly", "True");
			LocalData.Current.LoadSettings();
			try
			{
				((MessageTemplate)Data.templates["200"]).TextHeader = "changed in memory";
				elapsed.Invoke(LocalData.Current, new object[] { null, null });
				Assert.Equal("Partner 2", ((MessageTemplate)Data.templates["200"]).TextHeader);
			}
			finally
			{
				CoreFixture.SetSetting("DataFileOnly", "False");
				LocalData.Current.LoadSettings();
			}
		}

		[Fact]
		public void TimerRunsAgainAfterAFailedRefresh()
		{
			System.Reflection.MethodInfo elapsed = typeof(LocalData).GetMethod("Timer_Elapsed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			// The service is down and the event log, where the refresh reports that, cannot be written.
			string eventLog = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "DraviVex");
			Directory.Move(Directory.CreateDirectory(eventLog).FullName, eventLog + ".off");
			File.WriteAllText(eventLog, "");
			fixture.StopService();
			try
			{
				Assert.ThrowsAny<Exception>(() => elapsed.Invoke(LocalData.Current, new object[] { null, null }));
				// Though the refresh throws, Loading is false again, so a later tick can run.
				Assert.False(LocalData.Current.Loading);
			}
			finally
			{
				File.Delete(eventLog);
				Directory.Move(eventLog + ".off", eventLog);
				fixture.StartService();
			}
		}

		[Fact]
		public void PatternCharactersInKeywordsAndPhrasesMatchThemselves()
		{
			// The bracket and the plus must match literally: gad[get is linked, and top+secret
			// matches only its exact text.
			fixture.EditData("word=\"gadget\"", "word=\"gad[get\"");
			fixture.EditData("text=\"top secret\"", "text=\"top+secret\"");
			LocalData.Current.LoadData();
			Assert.Equal("<p>A <a href=\"http://www.example.com/gadget\">gad[get</a></p>", DataUtil.KeywordReplace("<p>A gad[get</p>", "C1"));
			Assert.True(DataUtil.ContainsSensyWords("a top+secret plan"));
			Assert.False(DataUtil.ContainsSensyWords("a toppsecret plan"));
		}

		[Fact]
		public void DeactivatedPortalClearsTheSession()
		{
			// A deactivated portal leaves the session with no templates and no keywords.
			fixture.EditData("deactivated=\"false\"", "deactivated=\"true\"");
			LocalData.Current.LoadData();
			Assert.Empty(Data.templates);
			Assert.Empty(Data.keywords);
		}

		[Fact]
		public void UpdateServerReportsAndResetsCounters()
		{
			LocalData.Session.sessionReport.brandedMails = 3;
			LocalData.Session.sessionReport.sensyCatches = 1;
			Data.keywordUsage["K1"] = 2;
			LocalData.Current.UpdateServer();
			string[] records = File.ReadAllLines(fixture.Records);
			// The service writes a tab-separated status record with the counters and the version,
			// and a record for each keyword's usage; afterwards the counters and the usage table
			// are reset.
			Assert.Contains("Status\t3\t0\t1\t0\t0\t3.0 [Core v1.0.0.0]", records);
			Assert.Contains("KeywordUsage\tK1\t2", records);
			Assert.Equal(0, LocalData.Session.sessionReport.brandedMails);
			Assert.Empty(Data.keywordUsage);
		}
	}
}
