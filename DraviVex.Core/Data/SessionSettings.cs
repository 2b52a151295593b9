using System;

namespace DraviVex.Core.Data
{
	/// <summary>Update options</summary>
	public enum UpdateSettings
	{
		/// <summary>Download and install automatically</summary>
		Automatic,

		/// <summary>Download and let the user decide when to install</summary>
		DownloadAndNotify,
    	
		/// <summary>Just notify when there are updates</summary>
		Notify
	}

	/// <summary>Structure that holds session information related to user prefs and default config</summary>
	[Serializable]
	public struct SessionSettings
	{
		/// <summary>Proxy</summary>
		public string connectionProxy;
		
		/// <summary>Proxy user</summary>
		public string connectionProxyUser;
		
		/// <summary>Proxy password</summary>
		public string connectionProxyPwd;
		
		/// <summary>Proxy user domain</summary>
		public string connectionProxyDomain;

		/// <summary>Company key</summary>
		public string company;

		/// <summary>Password for admin</summary>
		public string password;

		/// <summary>Seconds before data refresh</summary>
		public int dataTimer;

		/// <summary>Seconds before web service communication timeout</summary>
		public int wsTimeout;

		/// <summary>Whether to log debug messages</summary>
		public bool debug;

		/// <summary>Whether branding is enabled</summary>
		public bool enabled;

		/// <summary>Whether to just load the DLL</summary>
		public bool loadOnly;

		/// <summary>Whether to use only the data file</summary>
		public bool dataFileOnly;

		/// <summary>Whether active directory integration is enabled</summary>
		public bool adEnabled;

		/// <summary>Active directory server</summary>
		public string adServer;

		/// <summary>Web service url for fetching data</summary>
		public string dataWS;

		/// <summary>Location of the fetched load data file</summary>
		public string dataFilePath;

		/// <summary>How many hours before data is to be reloaded</summary>
		public int reloadHours;

		/// <summary>Number of keywords</summary>
		public int keywordLimit;

		/// <summary>Location of the debug log file</summary>
		public string debugLogPath;

		/// <summary>Image cache path</summary>
		public string imageCachePath;

		/// <summary>sensy admin email</summary>
		public string sensyAdminEmail;

		/// <summary>Whether to strip existing html from email</summary>
		public bool stripHTML;

		/// <summary>Whether to strip existing html signature from email</summary>
		public bool stripSignature;

		/// <summary>Whether to reapply templates when applicable</summary>
		public bool reApplyTemplates;

		/// <summary>Whether to embed all images</summary>
		public bool embedAllImages;

		/// <summary>Update Settings</summary>
		public UpdateSettings updateSetting;

		/// <summary>Hour to perform automatic updates</summary>
		public int updateHour;

		/// <summary>Version</summary>
		public string version;

		/// <summary>Install path</summary>
		public string installPath;
	};
}
