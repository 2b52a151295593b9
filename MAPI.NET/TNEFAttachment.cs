using System;
using System.Collections;
using System.IO;

namespace MAPI.NET
{
	/// <summary>
	/// The attachment-level attributes of one TNEF attachment, starting with its attAttachRenddata.
	/// </summary>
	public class TNEFAttachment : MarshalByRefObject
	{
		private ArrayList attributes = new ArrayList();

		public ArrayList Attributes
		{
			get { return attributes; }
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

		/// <summary>
		/// The attachment's content: attAttachData, or else PR_ATTACH_DATA_BIN of attAttachment.
		/// </summary>
		public Stream RawData
		{
			get
			{
				TNEFAttribute data = GetAttribute(AttributeID.attAttachData);
				if (data != null && data.Value is byte[])
				{
					return new MemoryStream((byte[])data.Value, false);
				}
				TNEFAttribute props = GetAttribute(AttributeID.attAttachment);
				byte[] bin = (props == null) ? null : ((MAPIProperties)props.Value).GetPropertyValue(MAPIPropertyID.PR_ATTACH_DATA_BIN) as byte[];
				return new MemoryStream(bin ?? new byte[0], false);
			}
		}
	}
}
