// Stand-in for the SMTP transport's event interop (Microsoft.Exchange.Transport.EventInterop):
// the mail message that the transport hands a sink, and the sink interfaces. MailMsg holds what
// the transport gives a sink (content, envelope, properties) and what the sink changes.
using System;
using System.Collections;

namespace Microsoft.Exchange.Transport.EventInterop
{
	public class MailMsg
	{
		/// <summary>The message content (RFC 822).</summary>
		public byte[] Content = new byte[0];
		/// <summary>The envelope recipients; null when the transport has no recipient list.</summary>
		public ArrayList Recipients = new ArrayList();
		/// <summary>The sender's mailbox (X500) address; empty for a sender outside the organization.</summary>
		public string SenderAddressX500;
		public string Rfc822FromAddress;
		public string Rfc822ToAddress;
		public string Rfc822MsgSubject;
		public string MsgClass;
		/// <summary>The message status as the transport sees it (0: go on).</summary>
		public int MessageStatus;
		/// <summary>Set when the sink commits its changes.</summary>
		public bool Committed;
	}

	/// <summary>An envelope recipient; a mailbox (X500) address means a local mailbox.</summary>
	public class MailMsgRecipient
	{
		public string SMTPAddress;
		public string X500Address;
	}

	public interface IMailTransportNotify
	{
	}

	public interface IEventIsCacheable
	{
		void IsCacheable();
	}

	public interface IMailTransportOnPostCategorize
	{
		void OnMessagePostCategorize(MailMsg pIMailMsg, IMailTransportNotify pINotify, IntPtr pvNotifyContext);
	}

	public interface IMailTransportSubmission
	{
		void OnMessageSubmission(MailMsg pIMailMsg, IMailTransportNotify pINotify, IntPtr pvNotifyContext);
	}
}
