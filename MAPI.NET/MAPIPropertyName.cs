using System;
using System.IO;
using System.Text;

namespace MAPI.NET
{
	/// <summary>
	/// Property name.
	/// </summary>
	public class MAPIPropertyName : MarshalByRefObject
	{
		private Guid guid;
		/// <summary>
		/// Guid of the property.
		/// </summary>
		public Guid GUID 
		{
			get { return guid; }
		}

		private int id;
		/// <summary>
		/// Id of the property.
		/// </summary>
		public int ID 
		{
			get { return id; }
		}

		private MAPIPropertyNameType type;
		/// <summary>
		/// Type of the property.
		/// </summary>
		public MAPIPropertyNameType Type
		{
			get { return type; }	
		}

		private string name;
		/// <summary>
		/// Name of the property.
		/// </summary>
		public string Name 
		{	get { return name; }	
		}

		/// <summary>
		/// Raw size of the property.
		/// </summary>
		protected int rawLength;
		/// <summary>
		/// Size of the name block: a 16-byte GUID and a 4-byte kind, then an ID or a length and
		/// text padded to 4 bytes. For example, a 5-character string name gives 20 + 5 + 4 = 29,
		/// padded to 32.
		/// </summary>
		public int RawLength 
		{
			get 
			{
				int l = 20;
				if( type == MAPIPropertyNameType.MNID_STRING )
				{
					// The name is stored as UTF-16 with a terminating null, as GetBytes writes it.
					l+=(name.Length+1)*2;
					l+=4;
					if( (l % 4) != 0)
					{
						l+= 4 - (l % 4);
					}
					return l;
				} 
				if( type == MAPIPropertyNameType.MNID_ID )
				{
					l+=4;
					return l;
				}
				return l;
			}
		}

		/// <summary>
		/// Reads a name block at offset: the GUID, the kind, then an ID or a byte length and
		/// the UTF-16 name.
		/// </summary>
		public MAPIPropertyName(byte[] buffer, int offset)
		{
			byte[] g = new byte[16];
			Array.Copy(buffer, offset, g, 0, 16);
			guid = new Guid(g);
			type = (MAPIPropertyNameType)Utils.GetU32(buffer, offset + 16);
			if( type == MAPIPropertyNameType.MNID_STRING )
			{
				int length = Utils.GetU32(buffer, offset + 20);
				if (length < 0 || length > buffer.Length - offset - 24)
				{
					throw new IOException("Invalid MAPI property name length: " + length);
				}
				name = Utils.RemoveTerminatingNulls(Encoding.Unicode.GetString(buffer, offset + 24, length));
			}
			else
			{
				id = Utils.GetU32(buffer, offset + 20);
			}
		}

		internal byte[] GetBytes()
		{
			MemoryStream stream = new MemoryStream();
			// The GUID is written in Guid.ToByteArray order.
			stream.Write(guid.ToByteArray(), 0, 16);

			stream.WriteByte( (byte)(((int)type) & 0xFF) );
			stream.WriteByte( (byte)((((int)type) >> 8) & 0xFF) );
			stream.WriteByte( (byte)((((int)type) >> 16) & 0xFF) );
			stream.WriteByte( (byte)((((int)type) >> 24) & 0xFF) );

			if( type == MAPIPropertyNameType.MNID_STRING )
			{
				System.Text.Encoding enc = System.Text.Encoding.GetEncoding("UTF-16LE");
				byte[] t = enc.GetBytes(name + "\0");
				stream.WriteByte( (byte)(t.Length & 0xFF) );
				stream.WriteByte( (byte)((t.Length >> 8) & 0xFF) );
				stream.WriteByte( (byte)((t.Length >> 16) & 0xFF) );
				stream.WriteByte( (byte)((t.Length >> 24) & 0xFF) );
				
				stream.Write(t, 0, t.Length);
				// Pads the name bytes to a 4-byte boundary.
				if( (t.Length % 4) != 0 )
				{
					if ( (4-(t.Length % 4))  == 1 )
					{	
						stream.WriteByte( (byte)(0xF6) );
					}
					else if ( (4-(t.Length % 4)) == 2 )
					{
						stream.WriteByte( (byte)(0xF6) );
						stream.WriteByte( (byte)(0x68) );
					}
					else if ( (4-(t.Length % 4)) == 3 )
					{
						stream.WriteByte( (byte)(0x08) );
						stream.WriteByte( (byte)(0x3F) );
						stream.WriteByte( (byte)(0x6B) );
					}
				}
			}
			else if( type == MAPIPropertyNameType.MNID_ID)
			{
				stream.WriteByte( (byte)(id & 0xFF) );
				stream.WriteByte( (byte)((id >> 8) & 0xFF) );
				stream.WriteByte( (byte)((id >> 16) & 0xFF) );
				stream.WriteByte( (byte)((id >> 24) & 0xFF) );
			}

			byte[] allData = new byte[stream.Length];
			stream.Position = 0;
			stream.Read(allData, 0, allData.Length);
			stream.Close();

			return allData;
		}

		/// <summary>
		/// Get the string value.
		/// </summary>
		/// <returns>System.String representation of the MAPIPropertyName value.</returns>
		public override string ToString() 
		{
			// String names print as text; numeric names print as hex with a 0x prefix.
			System.Text.StringBuilder buf = new System.Text.StringBuilder().Append("GUID=").Append(GUID.ToString()).Append(" Name=").Append(type == MAPIPropertyNameType.MNID_STRING ? (name) : "0x" + System.Convert.ToString(id, 16));
			return buf.ToString();
		}

	}
}
