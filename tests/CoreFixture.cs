using System;
using System.Diagnostics;
using System.IO;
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
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "dravivex-" + Guid.NewGuid().ToString("N"));
		public string DataFile { get { return Path.Combine(Folder, "data.xml"); } }
		public string Records { get { return Path.Combine(Folder, "records.log"); } }
		public readonly int Port = 18000 + new Random().Next(1000);
		private Process service;

		public CoreFixture()
		{
			Directory.CreateDirectory(Folder);
			File.Copy(MapiNetTests.Data("logo.gif"), Path.Combine(Folder, "logo.gif"));
			ResetData();
			SetSetting("DataWS", "http://127.0.0.1:" + Port + "/DataTransfer.asmx");
			SetSetting("DataTimer", 600);
			SetSetting("DataFilePath", Path.Combine(Folder, "LocalData.dat"));
			StartService();
			LocalData.Current.LoadData();
		}

		public void ResetData()
		{
			File.WriteAllText(DataFile, File.ReadAllText(MapiNetTests.Data("datatransfer.xml")).Replace("$DATA$", new Uri(Folder).AbsoluteUri));
		}

		/// <summary>Replaces text in the data file the stand-in serves.</summary>
		public void EditData(string from, string to)
		{
			string text = File.ReadAllText(DataFile);
			Assert.Contains(from, text);
			File.WriteAllText(DataFile, text.Replace(from, to));
		}

		public static void SetSetting(string name, object value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DraviVex"))
				key.SetValue(name, value);
		}

		public void StartService()
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataTransfer.exe");
			service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + DataFile + "\" " + Port + " \"" + Records + "\"")
			{ UseShellExecute = false, RedirectStandardOutput = true });
			Assert.StartsWith("Listening", service.StandardOutput.ReadLine());
		}

		public void StopService()
		{
			if (service != null && !service.HasExited)
			{
				service.Kill();
				service.WaitForExit();
			}
		}

		public void Dispose()
		{
			StopService();
		}
	}

	[CollectionDefinition("Core")]
	public class CoreCollection : ICollectionFixture<CoreFixture>
	{
	}
}
