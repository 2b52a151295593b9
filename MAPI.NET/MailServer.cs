/*
 * Holds a mail server's host name with the IP address resolved from it when the name is set.
 */
using System;
using System.Net;

namespace MAPI.NET
{
	/// <summary>
	/// Summary description for MailServer.
	/// </summary>
	[Serializable]
	public class MailServer
	{
		private string server = null;
		private IPAddress ip = null;

		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				if (server != value)
				{
					server = value;
					IPHostEntry ent = Dns.Resolve(server);
					// Only the first resolved address is kept.
					ip = ent.AddressList[0];
				}
			}
		}

		public IPAddress IP
		{
			get
			{
				return ip;
			}
		}
	}
}
