// Stand-in for the managed wrapper of the SMTP transport's mail message
// (Microsoft.Exchange.Transport.EventWrappers.Message), with the members the sinks call.
using System;
using Microsoft.Exchange.Transport.EventInterop;

namespace Microsoft.Exchange.Transport.EventWrappers
{
	public class Message
	{
		public enum MessageStatusEnum
		{
			Success = 0,
			Retry = 1,
			AbortDelivery = 2,
			BadMail = 3,
			Delivered = 4
		}

		private readonly MailMsg msg;

		public Message(MailMsg msg)
		{
			this.msg = msg;
		}

		public RecipCollection Recips
		{
			get { return msg.Recipients == null ? null : new RecipCollection(msg); }
		}

		public string Rfc822ToAddress { get { return msg.Rfc822ToAddress; } }
		public string Rfc822FromAddress { get { return msg.Rfc822FromAddress; } }
		public string Rfc822MsgSubject { get { return msg.Rfc822MsgSubject; } }
		public string SenderAddressX500 { get { return msg.SenderAddressX500; } }
		public string MsgClass { get { return msg.MsgClass; } }

		public MessageStatusEnum MessageStatus
		{
			get { return (MessageStatusEnum)msg.MessageStatus; }
			set { msg.MessageStatus = (int)value; }
		}

		public uint GetContentSize()
		{
			return (uint)msg.Content.Length;
		}

		public byte[] ReadContent(uint offset, uint size)
		{
			byte[] data = new byte[Math.Min(size, msg.Content.Length - offset)];
			Array.Copy(msg.Content, offset, data, 0, data.Length);
			return data;
		}

		/// <summary>Writes length bytes of data at offset; content past them is cut off.</summary>
		public void WriteContent(uint offset, uint length, out uint written, byte[] data)
		{
			byte[] content = new byte[offset + length];
			Array.Copy(msg.Content, content, Math.Min(offset, msg.Content.Length));
			Array.Copy(data, 0, content, offset, length);
			msg.Content = content;
			written = length;
		}

		public void Commit()
		{
			msg.Committed = true;
		}
	}

	public class RecipCollection
	{
		private readonly MailMsg msg;

		internal RecipCollection(MailMsg msg)
		{
			this.msg = msg;
		}

		public uint Count
		{
			get { return (uint)msg.Recipients.Count; }
		}

		public MailMsgRecipient this[uint index]
		{
			get { return (MailMsgRecipient)msg.Recipients[(int)index]; }
		}
	}
}
