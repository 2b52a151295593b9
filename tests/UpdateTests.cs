/*
 * Drives the automatic update service and the update installer against a temporary install folder.
 * The constructor copies the built assemblies there and sets InstallPath and UpdateHour through
 * CoreFixture; Dispose empties the updates folder, resets the setting and the fixture's data and
 * removes the install folder. Tests run the service as a mono-service process, start it in this
 * process through reflection, or run the installer with mono, then check the installed files, the
 * registry and the tool calls recorded in windows-tools.log. Sharing the Core collection keeps
 * these tests from running in parallel with SensyCheckTests.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DraviVex.Core.Data;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace DraviVex.Tests
{
	/// <summary>
	/// The update service checks the data service stand-in (its "updates" folder) and starts the
	/// update installer on what it downloaded.
	/// </summary>
	[Collection("Core")]
	public class UpdateTests : IDisposable
	{
		private readonly CoreFixture fixture;
		/// <summary>
		/// A unique folder per test instance keeps runs apart.
		/// </summary>
		private readonly string install = Path.Combine(Path.GetTempPath(), "dravivex-install-" + Guid.NewGuid().ToString("N"));
		private readonly string updates;
		/// <summary>
		/// Tool calls are appended here as tab-separated lines; the tests read back the first two
		/// fields, program and arguments.
		/// </summary>
		private readonly string tools = Path.Combine(Environment.GetEnvironmentVariable("DRAVIVEX_RUN"), "windows-tools.log");

		/// <summary>
		/// Everything the service and installer need from the build output; it is copied into the
		/// install folder so an update replaces files there and never in the build output.
		/// </summary>
		static readonly string[] Outputs = { "DraviVex.Core.dll", "MAPI.NET.dll", "Microsoft.mshtml.dll", "HtmlAgilityPack.dll", "RtfPipe.dll",
			"DraviVex.Events.dll", "ExchangeTransport.dll", "DraviVex.Update.exe", "DraviVex.Update.Install.exe" };

		public UpdateTests(CoreFixture fixture)
		{
			this.fixture = fixture;
			updates = Directory.CreateDirectory(Path.Combine(fixture.Folder, "updates")).FullName;
			Directory.CreateDirectory(install);
			foreach (string output in Outputs)
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, output), Path.Combine(install, output));
			CoreFixture.SetSetting("InstallPath", install);
			// Each test starts from UpdateHour 24 and an empty tool log.
			CoreFixture.SetSetting("UpdateHour", 24);
			File.Delete(tools);
		}

		public void Dispose()
		{
			foreach (string file in Directory.GetFiles(updates))
				File.Delete(file);
			CoreFixture.SetSetting("UpdateHour", 24);
			fixture.ResetData();
			try
			{
				Directory.Delete(install, true);
			}
			catch (IOException)
			{
				// An installer the service started may still be writing its log.
			}
		}

		/// <summary>A stand-in DraviVex.Core.dll of the given version.</summary>
		static void MakeCore(string folder, string version)
		{
			// Compiles an assembly named DraviVex.Core.dll holding one empty class, so its
			// AssemblyName version is exactly the given one.
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Path.Combine(folder, "DraviVex.Core.dll") },
				"[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")] namespace DraviVex.Core { public class Updated {} }");
			Assert.False(results.Errors.HasErrors);
		}

		const string Config = @"<UpdateConfig>
  <FromCore ToVersion='2.0.0.0' OnlyCompany='Other'><File Name='OtherCompany.txt'/></FromCore>
  <FromCore ToVersion='2.0.0.0' OnlyCompany='Example'>
    <RemoveFile Name='Obsolete.txt'/>
    <File Name='Exact.bin' Type='gac'/>
    <File Name='Odd.bin' Type='regasm'/>
    <File Name='Later.txt' FromVersion='9.0'/>
    <ExecScript PreInstall='true'>WScript.Echo ""before""</ExecScript>
    <ExecScript Type='js'>WScript.Echo(""after"");</ExecScript>
    <RegisteryKeys><Key Name='NewSetting' Value='On'/><Key Name='Company' Value='Changed'/><RemoveKey Name='Obsolete'/></RegisteryKeys>
  </FromCore>
</UpdateConfig>";

		void MakeUpdates()
		{
			MakeCore(updates, "2.0.0.0");
			File.WriteAllText(Path.Combine(updates, "UpdateConfig.xml"), Config);
			// 510 and 600 bytes of repeating patterns; the download test checks the length of
			// Exact.bin and the bytes of Odd.bin, and DownloadReplacesALongerFile overwrites a
			// 1000-byte file with Exact.bin.
			File.WriteAllBytes(Path.Combine(updates, "Exact.bin"), Enumerable.Range(0, 510).Select(i => (byte)(i % 251)).ToArray());
			File.WriteAllBytes(Path.Combine(updates, "Odd.bin"), Enumerable.Range(0, 600).Select(i => (byte)(i % 241)).ToArray());
			File.WriteAllText(Path.Combine(updates, "OtherCompany.txt"), "other");
			File.WriteAllText(Path.Combine(updates, "Later.txt"), "later");
		}

		/// <summary>How many checks the service's log shows; read while the service may write it.</summary>
		static int Checks()
		{
			// The log is in the current directory; FileShare.ReadWrite lets it be opened while the
			// service still holds it for writing.
			if (!File.Exists("DraviVexUpdate.log"))
				return 0;
			using (StreamReader log = new StreamReader(new FileStream("DraviVexUpdate.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return log.ReadToEnd().Split('\n').Count(l => l.Contains("Checking For Updates"));
		}

		/// <summary>
		/// Runs the service's start in this process, as mono-service does, then waits for the check
		/// that the start sets off beside it.
		/// </summary>
		static void StartService(Action started = null)
		{
			Type type = typeof(DraviVex.Update.UpdateService);
			object service = Activator.CreateInstance(type);
			// The count before OnStart shows the loop when a new check has been logged.
			int checks = Checks();
			type.GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
			if (started != null)
				started();
			FieldInfo updating = type.GetField("updating", BindingFlags.Instance | BindingFlags.NonPublic);
			// Polls every 100 ms for at most 900 rounds, 90 seconds, until a new check line
			// appears and the updating flag is false, then stops the service.
			for (int i = 0; i < 900 && (Checks() == checks || (bool)updating.GetValue(service)); i++)
				Thread.Sleep(100);
			type.GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
		}

		static void Signal(string signal, int process)
		{
			// Sends a POSIX signal with kill; STOP freezes the process and CONT resumes it.
			Process.Start("kill", "-" + signal + " " + process).WaitForExit();
		}

		static string WaitForLog(string file, string text)
		{
			// Checks right away, then every 100 ms for up to 600 rounds, and returns the file's
			// text once it contains the wanted text; otherwise throws TimeoutException.
			for (int i = 0; i < 600; i++, Thread.Sleep(100))
			{
				if (File.Exists(file) && File.ReadAllText(file).Contains(text))
					return File.ReadAllText(file);
			}
			throw new TimeoutException(text + " not in " + file);
		}

		[Fact]
		public void ServiceDownloadsAndInstallsTheNewerCore()
		{
			MakeUpdates();
			File.WriteAllText(Path.Combine(install, "Obsolete.txt"), "old");
			// -l gives mono-service a lock file inside the install folder so this instance does
			// not clash with another; output is redirected so it can be reported if the process
			// exits early.
			Process service = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(install, "service.lock") + " DraviVex.Update.exe")
				{ WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			try
			{
				// The installer logs this line once the register script has run; waiting for
				// register.vbs in the tool log also makes sure that call has been recorded.
				string installed = WaitForLog(Path.Combine(install, "DraviVexPackageUpdate.log"), "Register Script Exit Code");
				WaitForLog(tools, "register.vbs");
				// Downloads land in one package folder under Updates; Single fails if there is not
				// exactly one.
				string package = Directory.GetDirectories(Path.Combine(install, "Updates")).Single();
				Assert.Equal(510, new FileInfo(Path.Combine(package, "Exact.bin")).Length);
				Assert.Equal(File.ReadAllBytes(Path.Combine(updates, "Odd.bin")), File.ReadAllBytes(Path.Combine(package, "Odd.bin")));
				Assert.False(File.Exists(Path.Combine(package, "Later.txt")));
				Assert.False(File.Exists(Path.Combine(package, "OtherCompany.txt")));
				Assert.Equal(new[] { "Post_UScript1.js", "Pre_UScript0.vbs" }, Directory.GetFiles(Path.Combine(package, "Scripts")).Select(Path.GetFileName).OrderBy(n => n));

				Assert.Contains("Installing Update Package: " + package, installed);
				Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(install, "DraviVex.Core.dll")).Version);
				Assert.True(File.Exists(Path.Combine(install, "Odd.bin")));
				Assert.False(File.Exists(Path.Combine(install, "Obsolete.txt")));
			}
			finally
			{
				// A service that has already exited is a failure; its output and every log in the
				// install folder go into the message.
				if (!service.HasExited)
					service.Kill();
				else
					Assert.Fail("mono-service exited: " + service.StandardOutput.ReadToEnd() + service.StandardError.ReadToEnd()
						+ string.Join("\n", Directory.GetFiles(install, "*.log").Select(File.ReadAllText)));
			}
		}

		[Fact]
		public void InstallerAppliesThePackage()
		{
			string package = Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20200100")).FullName;
			string scripts = Directory.CreateDirectory(Path.Combine(package, "Scripts")).FullName;
			MakeCore(package, "2.0.0.0");
			// regasm becomes com and Later.txt becomes a service file, so the installer's regsvr32
			// and installutil steps are exercised as well.
			File.WriteAllText(Path.Combine(package, "UpdateConfig.xml"), Config.Replace("Type='regasm'", "Type='com'").Replace("<File Name='Later.txt' FromVersion='9.0'/>", "<File Name='Service.exe' Type='service' FromVersion='1.0'/>"));
			// Each file holds just its own name; only how the installer handles it is checked.
			foreach (string file in new[] { "Exact.bin", "Odd.bin", "Service.exe", "Pre_a.vbs", "Post_b.vbs" })
				File.WriteAllText(Path.Combine(file.EndsWith(".vbs") ? scripts : package, file), file);
			File.WriteAllText(Path.Combine(install, "Obsolete.txt"), "old");
			// Obsolete is the key the config removes; Company is set to the company of the
			// applying entry, and the config's Company key must not overwrite it, as the
			// assertions show.
			CoreFixture.SetSetting("Obsolete", "x");
			CoreFixture.SetSetting("Company", "Example");

			// Without an argument it takes the newest package under Updates.
			Process installer = Process.Start(new ProcessStartInfo("mono", "DraviVex.Update.Install.exe") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true });
			// Reading standard output to the end before waiting keeps the installer from blocking
			// on a full output pipe.
			installer.StandardOutput.ReadToEnd();
			installer.WaitForExit();

			Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(install, "DraviVex.Core.dll")).Version);
			Assert.False(File.Exists(Path.Combine(install, "Obsolete.txt")));
			string[] calls = File.ReadAllLines(tools).Select(l => l.Split('\t')[0] + " " + l.Split('\t')[1]).ToArray();
			// Expected order: pre script, unregister, IIS reset, the files by type in config
			// order, post script, register and a second IIS reset. The scripts come from the
			// package's Scripts folder, not from the config's ExecScript entries.
			Assert.Equal(new[] {
				"cscript.exe " + Path.Combine(scripts, "Pre_a.vbs"), "cscript.exe unregister.vbs", "iisreset.exe ",
				"gacutil.exe /if Exact.bin", "regsvr32.exe " + install + "\\Odd.bin", "installutil.exe Service.exe",
				"cscript.exe " + Path.Combine(scripts, "Post_b.vbs"), "cscript.exe register.vbs", "iisreset.exe " }, calls);
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DraviVex");
			Assert.Equal("On", key.GetValue("NewSetting"));
			Assert.Equal("Example", key.GetValue("Company"));
			Assert.Null(key.GetValue("Obsolete"));
			// Failing to stop the update service is logged and does not end the install.
			Assert.Contains("Error Stopping DraviVex Automatic Updates Service", File.ReadAllText(Path.Combine(install, "DraviVexPackageUpdate.log")));
		}

		[Fact]
		public void InstallerTakesTheLaterPackageOfTheDay()
		{
			MakeCore(Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20201130")).FullName, "1.5.0.0");
			MakeCore(Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20202207")).FullName, "2.0.0.0");
			Directory.CreateDirectory(Path.Combine(install, "Updates", "Old packages"));
			Process installer = Process.Start(new ProcessStartInfo("mono", "DraviVex.Update.Install.exe") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true });
			installer.StandardOutput.ReadToEnd();
			installer.WaitForExit();
			Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(install, "DraviVex.Core.dll")).Version);
		}

		string[] Install(string package)
		{
			// The package path is quoted so a path with spaces reaches the installer as one
			// argument; the result is program and arguments from the tool log.
			Process installer = Process.Start(new ProcessStartInfo("mono", "DraviVex.Update.Install.exe \"" + package + "\"") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true });
			installer.StandardOutput.ReadToEnd();
			installer.WaitForExit();
			return File.ReadAllLines(tools).Select(l => l.Split('\t')[0] + " " + l.Split('\t')[1]).ToArray();
		}

		[Fact]
		public void InstallerRestartsTheServicesAndRunsThePostScripts()
		{
			// A config that cannot be read fails the update after the services were stopped.
			string broken = Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20200100")).FullName;
			MakeCore(broken, "2.0.0.0");
			File.WriteAllText(Path.Combine(broken, "UpdateConfig.xml"), "<UpdateConfig>");
			// The unreadable config fails the update, yet register.vbs still runs so the services
			// come back.
			Assert.Contains("cscript.exe register.vbs", Install(broken));

			// A config with no entry for this version has nothing to apply; the post scripts still run.
			File.Delete(tools);
			string package = Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20200200")).FullName;
			MakeCore(package, "3.0.0.0");
			File.WriteAllText(Path.Combine(package, "UpdateConfig.xml"), Config);
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(package, "Scripts")).FullName, "Post_b.vbs"), "b");
			Assert.Contains("cscript.exe " + Path.Combine(package, "Scripts", "Post_b.vbs"), Install(package));
			Assert.Equal(new Version(3, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(install, "DraviVex.Core.dll")).Version);
		}

		[Fact]
		public void InstallerRefusesAnOlderCore()
		{
			string package = Directory.CreateDirectory(Path.Combine(install, "Updates", "01Jan20200100")).FullName;
			MakeCore(package, "0.9.0.0");
			Process installer = Process.Start(new ProcessStartInfo("mono", "DraviVex.Update.Install.exe \"" + package + "\"") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true });
			Assert.Contains("Package Path not Found", installer.StandardOutput.ReadToEnd());
			Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(install, "DraviVex.Core.dll")).Version);
			Assert.False(File.Exists(tools));
		}

		[Fact]
		public void UpdateWaitsForTheUpdateHourUnlessForced()
		{
			MakeUpdates();
			// (Hour + 12) % 24 can never equal the current hour, so this start must not create the
			// Updates folder.
			CoreFixture.SetSetting("UpdateHour", (DateTime.Now.Hour + 12) % 24);
			StartService();
			Assert.False(Directory.Exists(Path.Combine(install, "Updates")));

			// Forcing the update in the data service's data makes the second start download even
			// outside the update hour.
			fixture.EditData("forceUpdate=\"false\"", "forceUpdate=\"true\"");
			StartService();
			Assert.True(File.Exists(Directory.GetDirectories(Path.Combine(install, "Updates")).Single() + "/DraviVex.Core.dll"));
			WaitForLog(tools, "register.vbs");
		}

		[Fact]
		public void StartDoesNotWaitForASlowDataService()
		{
			CoreFixture.SetSetting("UpdateHour", (DateTime.Now.Hour + 12) % 24);
			// STOP freezes the data service so its answers hang; the callback checks that OnStart
			// returned within 10 seconds and then resumes it.
			Signal("STOP", fixture.ServiceId);
			try
			{
				Stopwatch watch = Stopwatch.StartNew();
				StartService(() =>
				{
					Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
					Signal("CONT", fixture.ServiceId);
				});
			}
			finally
			{
				// CONT is sent again in case an assertion threw before the callback resumed the
				// process.
				Signal("CONT", fixture.ServiceId);
			}
		}

		[Fact]
		public void TimerChecksAgainAfterAFailedCheck()
		{
			CoreFixture.SetSetting("UpdateHour", (DateTime.Now.Hour + 12) % 24);
			Type type = typeof(DraviVex.Update.UpdateService);
			object service = Activator.CreateInstance(type);
			MethodInfo elapsed = type.GetMethod("timer_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic);
			// The data service is down, so asking it for a forced update fails.
			fixture.StopService();
			try
			{
				// With the data service stopped, timer_Elapsed throws, and the updating flag must
				// be false afterwards so that a later tick can check again.
				Assert.ThrowsAny<Exception>(() => elapsed.Invoke(service, new object[] { null, null }));
				Assert.False((bool)type.GetField("updating", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service));
			}
			finally
			{
				fixture.StartService();
			}
		}

		[Fact]
		public void DownloadReplacesALongerFile()
		{
			MakeUpdates();
			string target = Path.Combine(install, "Exact.bin");
			File.WriteAllBytes(target, new byte[1000]);
			// GetFile is called directly with a connection to the fixture's data service; the
			// 1000-byte target must end up identical to the 510-byte source, so no old tail is
			// kept.
			WebDataConnection connection = new WebDataConnection("http://127.0.0.1:" + fixture.Port + "/DataTransfer.asmx");
			typeof(DraviVex.Update.UpdateService).GetMethod("GetFile", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(new DraviVex.Update.UpdateService(), new object[] { connection, "Exact.bin", target });
			Assert.Equal(File.ReadAllBytes(Path.Combine(updates, "Exact.bin")), File.ReadAllBytes(target));
		}

		[Fact]
		public void ErrorsAreReportedToTheDataService()
		{
			File.Delete(Path.Combine(install, "DraviVex.Core.dll"));
			StartService();
			// With the core assembly missing, the service must report an UpdateError record, which
			// shows up in the fixture's records file.
			Assert.Contains(File.ReadAllLines(fixture.Records), l => l.StartsWith("UpdateError\tDraviVex.Core.dll not found"));
		}
	}
}
