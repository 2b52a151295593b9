/*
 * Splits a TNEF stream into message-level attributes and attachment groups, and writes them back
 * out as one stream. When reading, any attribute that is not at attachment level goes to the
 * message list. Attachment-level attributes join the current group, and a new group starts at each
 * attAttachRenddata. GetMessageBytes writes all message attributes first and then each group, so a
 * message attribute that came after attachments in the input moves ahead of them. IsRTF and IsText
 * depend on an attMAPIProps attribute being present.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;

namespace MAPI.NET
{
	/// <summary>
	/// A TNEF message ([MS-OXTNEF]): the message-level attributes and the attachments.
	/// </summary>
	public class TNEFMessage : MarshalByRefObject
	{
		private int key;
		private ArrayList attributes = new ArrayList();
		private ArrayList attachments = new ArrayList();

		public ArrayList Attachments
		{
			get { return attachments; }
		}

		public TNEFMessage()
		{
			// A new message gets a key from 1 to 65534, which is written as the 2 bytes after the
			// signature.
			key = new Random().Next(1, 0xFFFF);
		}

		/// <summary>
		/// Reads the signature, the legacy key and every attribute of the stream.
		/// </summary>
		public TNEFMessage(TNEFStream stream)
		{
			// Parsing starts at the signature wherever the caller left the position.
			stream.Position = 0;
			if ((uint)stream.ReadU32() != TNEFConstants.TNEF_SIGNATURE)
			{
				// The exception is thrown before anything is added, so no partly read message is
				// kept.
				throw new IOException("Not a TNEF stream");
			}
			key = stream.ReadU16();
			TNEFAttachment attachment = null;
			// A truncated attribute throws IOException from TNEFStream.ReadBytes, so the message
			// is never half-built without error.
			while (stream.Position < stream.Length)
			{
				TNEFAttribute attribute = new TNEFAttribute(stream);
				if (attribute.Level != AttributeLevel.LVL_ATTACHMENT)
				{
					attributes.Add(attribute);
					continue;
				}
				// An attachment-level attribute that comes before any attAttachRenddata opens a
				// group of its own. For example, R1 A B R2 C gives the groups [R1, A, B] and [R2,
				// C].
				if (attachment == null || attribute.ID == AttributeID.attAttachRenddata)
				{
					attachment = new TNEFAttachment();
					attachments.Add(attachment);
				}
				attachment.Attributes.Add(attribute);
			}
		}

		public TNEFAttribute GetAttribute(AttributeID id)
		{
			foreach (TNEFAttribute attribute in attributes)
			{
				if (attribute.ID == id)
				{
					return attribute;
				}
			}
			return null;
		}

		public void AddAttribute(TNEFAttribute attribute)
		{
			attributes.Add(attribute);
		}

		private MAPIProperties Properties
		{
			// If there is no attMAPIProps attribute, this throws NullReferenceException, and so do
			// IsRTF and IsText.
			get { return (MAPIProperties)GetAttribute(AttributeID.attMAPIProps).Value; }
		}

		/// <summary>True when the body is compressed RTF.</summary>
		public bool IsRTF
		{
			get { return Properties.GetProperty(MAPIPropertyID.PR_RTF_COMPRESSED) != null; }
		}

		/// <summary>True when the message has a plain text body.</summary>
		public bool IsText
		{
			get { return Properties.GetProperty(MAPIPropertyID.PR_BODY) != null; }
		}

		/// <summary>
		/// The TNEF stream: signature, legacy key, the message attributes, then each
		/// attachment's attributes.
		/// </summary>
		public byte[] GetMessageBytes()
		{
			MemoryStream stream = new MemoryStream();
			stream.Write(BitConverter.GetBytes((uint)TNEFConstants.TNEF_SIGNATURE), 0, 4);
			stream.Write(BitConverter.GetBytes((ushort)key), 0, 2);
			// The attributes are copied into a new list so that adding the attachments does not
			// change the message's own list.
			ArrayList all = new ArrayList(attributes);
			foreach (TNEFAttachment attachment in attachments)
			{
				all.AddRange(attachment.Attributes);
			}
			foreach (TNEFAttribute attribute in all)
			{
				byte[] b = attribute.GetBytes();
				stream.Write(b, 0, b.Length);
			}
			return stream.ToArray();
		}

		/// <summary>
		/// Adds the file or http URL's content as an attachment that the HTML body refers to
		/// by "cid:" and the given id.
		/// </summary>
		public object AddRelatedAttachment(string url, string id, string username, string password, WebProxy proxy)
		{
			// A relative or malformed string throws UriFormatException before anything is read.
			Uri uri = new Uri(url);
			byte[] data;
			if (uri.IsFile)
			{
				data = File.ReadAllBytes(uri.LocalPath);
			}
			else
			{
				// Credentials are set only when username is not null, so a null username sends the
				// request without them.
				WebClient client = new WebClient();
				client.Proxy = proxy;
				if (username != null)
				{
					client.Credentials = new NetworkCredential(username, password);
				}
				data = client.DownloadData(url);
			}
			// The name is the last path segment, for example "logo.gif" from "/img/logo.gif".
			string fileName = uri.Segments[uri.Segments.Length - 1];
			// Because the test is > 0, a name that starts with a dot, such as ".cfg", gets an
			// empty extension.
			string extension = (fileName.IndexOf(".") > 0) ? fileName.Substring(fileName.LastIndexOf(".")) : "";

			// attAttachRenddata: a file attachment, no position, no rendering size, no flags.
			byte[] rendData = new byte[14];
			BitConverter.GetBytes((ushort)RendDataType.atypFile).CopyTo(rendData, 0);
			BitConverter.GetBytes(0xFFFFFFFF).CopyTo(rendData, 2);

			MAPIProperties props = new MAPIProperties();
			props.AddProperty(MAPIPropertyID.PR_ATTACH_METHOD, MAPIPropertyType.PT_INT, (int)PR_ATTACH_METHOD.ATTACH_BY_VALUE);
			props.AddProperty(MAPIPropertyID.PR_ATTACH_LONG_FILENAME, MAPIPropertyType.PT_STRING, fileName);
			props.AddProperty(MAPIPropertyID.PR_ATTACH_MIME_TAG, MAPIPropertyType.PT_STRING, Mime.MIMETypes.GetContentType(extension));
			props.AddProperty(MAPIPropertyID.PR_ATTACH_CONTENT_ID, MAPIPropertyType.PT_STRING, id);
			props.AddProperty(MAPIPropertyID.PR_ATTACH_FLAGS, MAPIPropertyType.PT_INT, (int)PR_ATTACH_FLAGS.MHTML_REF);
			props.AddProperty(MAPIPropertyID.PR_RENDERING_POSITION, MAPIPropertyType.PT_INT, -1);
			props.AddProperty(MAPIPropertyID.PR_ATTACH_DATA_BIN, MAPIPropertyType.PT_BINARY, data);

			TNEFAttachment attachment = new TNEFAttachment();
			// attAttachRenddata goes first so that reading the written stream opens this
			// attachment's group at this attribute.
			attachment.Attributes.Add(new TNEFAttribute(AttributeLevel.LVL_ATTACHMENT, AttributeType.atpByte, AttributeID.attAttachRenddata, rendData));
			attachment.Attributes.Add(new TNEFAttribute(AttributeLevel.LVL_ATTACHMENT, AttributeType.atpString, AttributeID.attAttachTitle, fileName));
			// The content is stored twice, here and as PR_ATTACH_DATA_BIN; RawData prefers this
			// copy.
			attachment.Attributes.Add(new TNEFAttribute(AttributeLevel.LVL_ATTACHMENT, AttributeType.atpByte, AttributeID.attAttachData, data));
			attachment.Attributes.Add(new TNEFAttribute(AttributeLevel.LVL_ATTACHMENT, AttributeType.atpByte, AttributeID.attAttachment, props));
			attachments.Add(attachment);
			return attachment;
		}
	}
}
