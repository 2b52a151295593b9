// Stand-in for the maker's campaign data web service: every method DraviVex's WebDataConnection
// calls, answered from the data file (read anew on each call) and recording what the program
// reports (status counters, keyword usage, update errors) in the records file.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace DataTransfer
{
	[WebService(Namespace = "http://tempuri.org/")]
	public class DataTransferService : WebService
	{
		internal static string DataFile;
		internal static string Records;

		/// <summary>Loads the data file after checking the company and password.</summary>
		private static XmlElement Data(string company, string password)
		{
			XmlElement data = Data();
			if (company != data.GetAttribute("company") || password != data.GetAttribute("password"))
				throw new SoapException("Invalid company or password", SoapException.ClientFaultCode);
			if (data.GetAttribute("deactivated") == "true")
				throw new SoapException("Portal deactivated", SoapException.ClientFaultCode);
			return data;
		}

		private static XmlElement Data()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(DataFile);
			return doc.DocumentElement;
		}

		private static void Record(params object[] fields)
		{
			lock (typeof(DataTransferService))
				File.AppendAllText(Records, string.Join("\t", Array.ConvertAll(fields, f => Convert.ToString(f))) + Environment.NewLine);
		}

		private static object[] Rows(XmlElement data, string path, Func<XmlElement, object> row)
		{
			ArrayList rows = new ArrayList();
			foreach (XmlElement e in data.SelectNodes(path))
				rows.Add(row(e));
			return rows.ToArray();
		}

		private static bool ChangedSince(XmlElement data, string list, string since)
		{
			return DateTime.Parse(((XmlElement)data.SelectSingleNode(list)).GetAttribute("changed")) > DateTime.Parse(since);
		}

		[WebMethod]
		public string ServerDateTime(string company, string password)
		{
			Data(company, password);
			return DateTime.Now.ToString("s");
		}

		/// <summary>Rows {id, {usage key, word, link, company id}}.</summary>
		[WebMethod]
		public object[] KeywordList(string company, string password)
		{
			return Rows(Data(company, password), "keywords/keyword", e => new object[] { e.GetAttribute("id"),
				new object[] { e.GetAttribute("usage"), e.GetAttribute("word"), e.GetAttribute("link"), e.GetAttribute("company") } });
		}

		[WebMethod]
		public bool KeywordsUpdated(string company, string password, string since)
		{
			return ChangedSince(Data(company, password), "keywords", since);
		}

		/// <summary>Rows {id, {id, phrase}}.</summary>
		[WebMethod]
		public object[] SensyPhrasesList(string company, string password)
		{
			return Rows(Data(company, password), "phrases/phrase", e => new object[] { e.GetAttribute("id"), new object[] { e.GetAttribute("id"), e.GetAttribute("text") } });
		}

		/// <summary>The approvers' addresses of one phrase.</summary>
		[WebMethod]
		public object[] SensyAdminList(string company, string password, string phraseID)
		{
			return Rows(Data(company, password), "phrases/phrase[@id='" + phraseID.Replace("'", "") + "']/admin", e => e.InnerText);
		}

		[WebMethod]
		public bool SensyCheckPhrasesUpdated(string company, string password, string since)
		{
			return ChangedSince(Data(company, password), "phrases", since);
		}

		/// <summary>Rows {id, {id, address or domain}}.</summary>
		[WebMethod]
		public object[] SensyExclusionList(string company, string password)
		{
			return Rows(Data(company, password), "exclusions/exclusion", e => new object[] { e.GetAttribute("id"), new object[] { e.GetAttribute("id"), e.GetAttribute("address") } });
		}

		[WebMethod]
		public bool SensyCheckExclusionsUpdated(string company, string password, string since)
		{
			return ChangedSince(Data(company, password), "exclusions", since);
		}

		[WebMethod]
		public object[] MailReceiverExcludeList(string company, string password)
		{
			return Rows(Data(company, password), "campaigns/receiverExclude", e => e.InnerText);
		}

		/// <summary>Rows {campaign id, {campaign id, xsl, embed images, name, description, footer, header, company id}}.</summary>
		[WebMethod]
		public object[] TemplateList(string company, string password)
		{
			return Rows(Data(company, password), "campaigns/campaign", e => new object[] { e.GetAttribute("id"), new object[] {
				e.GetAttribute("id"), ((XmlElement)e.SelectSingleNode("xsl")).FirstChild.OuterXml, e.GetAttribute("embedImages") == "true",
				e.GetAttribute("name"), e.GetAttribute("description"), e.SelectSingleNode("footer").InnerText,
				e.SelectSingleNode("header").InnerText, e.GetAttribute("company") } });
		}

		[WebMethod]
		public bool CampaignsUpdated(string company, string password, string since)
		{
			return ChangedSince(Data(company, password), "campaigns", since);
		}

		[WebMethod]
		public object[] MailSenderAddressList(string company, string password, string campaignID)
		{
			return Rows(Data(company, password), "campaigns/campaign[@id='" + campaignID.Replace("'", "") + "']/sender", e => e.InnerText);
		}

		[WebMethod]
		public object[] MailReceiverAddressList(string company, string password, string campaignID)
		{
			return Rows(Data(company, password), "campaigns/campaign[@id='" + campaignID.Replace("'", "") + "']/receiver", e => e.InnerText);
		}

		[WebMethod]
		public void UpdateServerStatus(string company, string password, int brandedMails, int keywordsFound, int sensyCatches, int sensyApproved, int sensyRejected, string version)
		{
			Data(company, password);
			Record("Status", brandedMails, keywordsFound, sensyCatches, sensyApproved, sensyRejected, version);
		}

		/// <summary>Rows {usage key, count}.</summary>
		[WebMethod]
		public void KeywordUsageUpdate(string company, string password, object[] usage)
		{
			Data(company, password);
			foreach (object[] row in usage)
				Record("KeywordUsage", row[0], row[1]);
		}

		[WebMethod]
		public bool ForceUpdate(string company, string password)
		{
			return Data(company, password).GetAttribute("forceUpdate") == "true";
		}

		private static FileInfo UpdateFile(string fileName)
		{
			string folder = Path.Combine(Path.GetDirectoryName(DataFile), Data().GetAttribute("updates"));
			FileInfo file = new FileInfo(Path.Combine(folder, Path.GetFileName(fileName)));
			return file.Exists ? file : null;
		}

		/// <summary>True when the updates folder holds the assembly in a version newer than the one asked about.</summary>
		[WebMethod]
		public bool UpdateAvailable(string company, string password, string fileName, string version)
		{
			Data(company, password);
			FileInfo file = UpdateFile(fileName);
			if (file == null || (file.Extension.ToLower() != ".dll" && file.Extension.ToLower() != ".exe"))
				return false;
			return AssemblyName.GetAssemblyName(file.FullName).Version > new Version(version);
		}

		/// <summary>length bytes from offset, zero-padded past the end; null for an unknown file.</summary>
		[WebMethod]
		public byte[] Update(string fileName, int offset, int length, out int remainingBytes)
		{
			remainingBytes = 0;
			FileInfo file = UpdateFile(fileName);
			if (file == null)
				return null;
			byte[] content = File.ReadAllBytes(file.FullName);
			byte[] chunk = new byte[length];
			remainingBytes = Math.Max(0, content.Length - offset);
			Array.Copy(content, Math.Min(offset, content.Length), chunk, 0, Math.Min(length, remainingBytes));
			return chunk;
		}

		[WebMethod]
		public void UpdateError(string company, string password, string error)
		{
			Data(company, password);
			Record("UpdateError", error.Replace("\r", "\\r").Replace("\n", "\\n"));
		}
	}
}
