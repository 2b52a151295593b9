/*
 * Builds one temporary folder holding the served data file, the records log, the local data file
 * and an image cache, and starts local servers on ports derived from one random base: the data
 * service process on Port, an HTTP image server on Port + 1 and, when asked, slapd on Port + 2.
 * The constructor's order matters: the data file and registry values exist before the service
 * starts, and LoadData runs only after the service has printed its Listening line. CoreCollection
 * hands this one instance to every class in the Core collection, and Dispose stops the servers and
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using DraviVex.Core.Data;
using Microsoft.Win32;
using Xunit;

namespace DraviVex.Tests
{
	/// <summary>
	/// Runs the data service stand-in on a copy of tests/data/datatransfer.xml and points the
	/// DraviVex settings (the registry of stubs/windows/env.sh, which test.sh sources) at it.
	/// </summary>
	public class CoreFixture : IDisposable
	{
		/// <summary>
		/// A new GUID in the name gives each fixture its own folder.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "dravivex-" + Guid.NewGuid().ToString("N"));
		public string DataFile { get { return Path.Combine(Folder, "data.xml"); } }
		public string Records { get { return Path.Combine(Folder, "records.log"); } }
		/// <summary>
		/// The base lies between 18000 and 18999, and the next two ports are used as well.
		/// </summary>
		public readonly int Port = 18000 + new Random().Next(1000);
		private Process service, slapd;
		private readonly HttpListener images = new HttpListener();
		/// <summary>
		/// Incremented with Interlocked on the serving thread while tests read it.
		/// </summary>
		public int ImageRequests;

		public CoreFixture()
		{
			Directory.CreateDirectory(Folder);
			// The data file points at this copy through the folder URL that replaces $DATA$.
			File.Copy(MapiNetTests.Data("logo.gif"), Path.Combine(Folder, "logo.gif"));
			ResetData();
			SetSetting("DataWS", "http://127.0.0.1:" + Port + "/DataTransfer.asmx");
			SetSetting("DataTimer", 600);
			SetSetting("DataFilePath", Path.Combine(Folder, "LocalData.dat"));
			SetSetting("ImageCachePath", Directory.CreateDirectory(Path.Combine(Folder, "cache")).FullName);
			images.Prefixes.Add("http://127.0.0.1:" + (Port + 1) + "/");
			images.Start();
			new Thread(ServeImages) { IsBackground = true }.Start();
			StartService();
			LocalData.Current.LoadData();
		}

		public void ResetData()
		{
			// Rebuilt from the source every time, with $DATA$ replaced by the folder's file URL
			// and $HTTP$ by the image server's address, so it undoes every EditData.
			File.WriteAllText(DataFile, File.ReadAllText(MapiNetTests.Data("datatransfer.xml")).Replace("$DATA$", new Uri(Folder).AbsoluteUri)
				.Replace("$HTTP$", "http://127.0.0.1:" + (Port + 1)));
		}

		/// <summary>Replaces text in the data file the stand-in serves.</summary>
		public void EditData(string from, string to)
		{
			string text = File.ReadAllText(DataFile);
			// An edit whose text is not found fails the test rather than changing nothing.
			Assert.Contains(from, text);
			File.WriteAllText(DataFile, text.Replace(from, to));
		}

		public static void SetSetting(string name, object value)
		{
			// CreateSubKey opens the key or creates it if it does not exist yet.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DraviVex"))
				key.SetValue(name, value);
		}

		public void StartService()
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataTransfer.exe");
			// The service gets the data file, its port and the records log on its command line.
			service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + DataFile + "\" " + Port + " \"" + Records + "\"")
			{ UseShellExecute = false, RedirectStandardOutput = true });
			// ReadLine waits for the first output line, so this returns only after the service
			// reports that it is listening.
			Assert.StartsWith("Listening", service.StandardOutput.ReadLine());
		}

		public int ServiceId { get { return service.Id; } }

		public void StopService()
		{
			if (service != null && !service.HasExited)
			{
				// Waiting for the exit makes sure the process has ended before this returns.
				service.Kill();
				service.WaitForExit();
			}
		}

		private void ServeImages()
		{
			byte[] gif = File.ReadAllBytes(MapiNetTests.Data("logo.gif"));
			while (images.IsListening)
			{
				// GetContext waits for the next request; every request, whatever its path, gets
				// the same GIF bytes.
				HttpListenerContext context = images.GetContext();
				Interlocked.Increment(ref ImageRequests);
				context.Response.ContentType = "image/gif";
				context.Response.OutputStream.Write(gif, 0, gif.Length);
				context.Response.Close();
			}
		}

		/// <summary>Starts slapd on 127.0.0.1 with one person, and points the ActiveDirectory setting at it.</summary>
		public void StartLdap()
		{
			// slapd is started at most once per fixture; later calls return at once.
			if (slapd != null)
				return;
			string dir = Directory.CreateDirectory(Path.Combine(Folder, "ldap")).FullName;
			Directory.CreateDirectory(Path.Combine(dir, "db"));
			File.WriteAllText(Path.Combine(dir, "slapd.conf"), string.Join("\n",
				"include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema",
				"include /etc/ldap/schema/inetorgperson.schema", "modulepath /usr/lib/ldap", "moduleload back_mdb",
				"pidfile " + dir + "/slapd.pid", "database mdb", "suffix \"dc=example,dc=com\"",
				"rootdn \"cn=admin,dc=example,dc=com\"", "directory " + dir + "/db", ""));
			File.WriteAllText(Path.Combine(dir, "data.ldif"), string.Join("\n",
				"dn: dc=example,dc=com", "objectClass: dcObject", "objectClass: organization", "o: Example", "dc: example", "",
				"dn: cn=Boss,dc=example,dc=com", "objectClass: inetOrgPerson", "cn: Boss", "sn: Boss",
				"mail: boss@example.com", "title: Chief Executive", ""));
			// slapadd loads the two entries into the database before slapd starts.
			Run("slapadd", "-f " + dir + "/slapd.conf -l " + dir + "/data.ldif");
			int port = Port + 2;
			slapd = Process.Start(new ProcessStartInfo("slapd", "-d 0 -f " + dir + "/slapd.conf -h ldap://127.0.0.1:" + port + "/") { UseShellExecute = false });
			// Polls with ldapsearch up to 50 times, 100 ms apart, about five seconds, until the
			// server answers.
			for (int i = 0; i < 50 && Run("ldapsearch", "-x -H ldap://127.0.0.1:" + port + " -b dc=example,dc=com -s base") != 0; i++)
				Thread.Sleep(100);
			SetSetting("ActiveDirectory", "LDAP://127.0.0.1:" + port + "/dc=example,dc=com");
		}

		private static int Run(string file, string args)
		{
			Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			// Reading the output to its end before WaitForExit keeps the child from blocking on a
			// full pipe.
			p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return p.ExitCode;
		}

		public void Dispose()
		{
			StopService();
			images.Stop();
			if (slapd != null && !slapd.HasExited)
				slapd.Kill();
			Directory.Delete(Folder, true);
		}
	}

	[CollectionDefinition("Core")]
	public class CoreCollection : ICollectionFixture<CoreFixture>
	{
	}
}
