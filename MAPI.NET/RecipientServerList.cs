using System;

namespace MAPI.NET
{
	/// <summary>
	/// The mail servers (MX hosts) that serve one recipient.
	/// </summary>
	[Serializable]
	public class RecipientServerList
	{
		private MailServerCollection mxServers = new MailServerCollection();

		public MailServerCollection MXServers
		{
			get { return mxServers; }
			set { mxServers = value; }
		}
	}
}
