/*
 * Reads one attribute from a TNEFStream and writes it back in the same layout: a level byte, a
 * 4-byte tag, a 4-byte length, the data, and a 2-byte checksum. The constructor that reads decodes
 * the data by ID and type. GetData turns each decoded form back into bytes, so the value types the
 * two produce have to stay in step.
 */
using System;
using System.IO;
using System.Text;

namespace MAPI.NET
{
	/// <summary>
	/// One TNEF attribute: level, type, ID and value. Value holds MAPIProperties for
	/// attMAPIProps and attAttachment, MAPIProperties[] for attRecipTable, DateTime for dates,
	/// int for shorts, long for longs and dwords, and byte[] for the rest.
	/// </summary>
	public class TNEFAttribute : MarshalByRefObject
	{
		private AttributeLevel level;
		private AttributeType type;
		private AttributeID id;
		private object value;

		public AttributeLevel Level
		{
			get { return level; }
		}

		public AttributeID ID
		{
			get { return id; }
		}

		public object Value
		{
			get { return value; }
			set { this.value = value; }
		}

		public TNEFAttribute(AttributeLevel level, AttributeType type, AttributeID id, object value)
		{
			this.level = level;
			this.type = type;
			this.id = id;
			this.value = value;
		}

		/// <summary>
		/// Reads the attribute at the stream's position: level, ID (type in the high word),
		/// length, data and checksum.
		/// </summary>
		internal TNEFAttribute(TNEFStream stream)
		{
			level = (AttributeLevel)stream.ReadBytes(1)[0];
			int tag = stream.ReadU32();
			type = (AttributeType)((tag >> 16) & 0xFFFF);
			id = (AttributeID)(tag & 0xFFFF);
			byte[] data = stream.ReadBytes(stream.ReadU32());
			// The checksum is read only to step past it to the next attribute; it is not compared
			// with the data.
			stream.ReadU16();

			if (id == AttributeID.attMAPIProps || id == AttributeID.attAttachment)
			{
				value = new MAPIProperties(data, 0);
			}
			else if (id == AttributeID.attRecipTable)
			{
				// The first 4 bytes give the row count. Each row's RawLength moves offset, so rows
				// must be read in order.
				MAPIProperties[] rows = new MAPIProperties[Utils.GetU32(data, 0)];
				int offset = 4;
				for (int i = 0; i < rows.Length; i++)
				{
					rows[i] = new MAPIProperties(data, offset);
					offset += rows[i].RawLength;
				}
				value = rows;
			}
			else if (type == AttributeType.atpDate && data.Length >= 12)
			{
				try
				{
					// Only the first six 16-bit fields are read (year through second); a seventh
					// field, when present, is ignored.
					value = new DateTime(Utils.GetU16(data, 0), Utils.GetU16(data, 2), Utils.GetU16(data, 4),
						Utils.GetU16(data, 6), Utils.GetU16(data, 8), Utils.GetU16(data, 10));
				}
				catch (ArgumentOutOfRangeException)
				{
					// An out-of-range field, such as month 13, gives DateTime.MinValue and does
					// not stop the parse.
					value = DateTime.MinValue;
				}
			}
			else if (type == AttributeType.atpShort && data.Length == 2)
			{
				value = Utils.GetU16(data, 0);
			}
			else if ((type == AttributeType.atpLong || type == AttributeType.atpDword) && data.Length == 4)
			{
				// The uint cast keeps high values positive: 0xFFFFFFFF becomes 4294967295, not -1.
				value = (long)(uint)Utils.GetU32(data, 0);
			}
			else
			{
				// Raw bytes are also kept when the size does not fit the type, for example an
				// atpShort with 4 data bytes.
				value = data;
			}
		}

		private byte[] GetData()
		{
			if (value is MAPIProperties)
			{
				return ((MAPIProperties)value).GetBytes();
			}
			if (value is MAPIProperties[])
			{
				MemoryStream rows = new MemoryStream();
				MAPIProperties[] table = (MAPIProperties[])value;
				rows.Write(BitConverter.GetBytes(table.Length), 0, 4);
				foreach (MAPIProperties row in table)
				{
					byte[] b = row.GetBytes();
					rows.Write(b, 0, b.Length);
				}
				return rows.ToArray();
			}
			if (value is DateTime)
			{
				DateTime d = (DateTime)value;
				// DayOfWeek counts from Sunday as 0, so the seventh field ranges from 0 to 6.
				int[] parts = { d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, (int)d.DayOfWeek };
				byte[] b = new byte[14];
				for (int i = 0; i < parts.Length; i++)
				{
					BitConverter.GetBytes((ushort)parts[i]).CopyTo(b, i * 2);
				}
				return b;
			}
			if (value is string)
			{
				// A string is written in the default code page with a null terminator added, so
				// "ab" becomes 3 bytes.
				return Encoding.Default.GetBytes((string)value + "\0");
			}
			if (value is byte[])
			{
				return (byte[])value;
			}
			if (type == AttributeType.atpShort || type == AttributeType.atpWord)
			{
				return BitConverter.GetBytes(Convert.ToUInt16(value));
			}
			// Other numbers are written in 4 bytes. The long values the reader produces, up to
			// 4294967295, survive the uint cast unchanged.
			return BitConverter.GetBytes((uint)Convert.ToInt64(value));
		}

		internal byte[] GetBytes()
		{
			byte[] data = GetData();
			// The 11 bytes are 1 for the level, 4 for the tag, 4 for the length and 2 for the
			// checksum.
			byte[] bytes = new byte[11 + data.Length];
			bytes[0] = (byte)level;
			BitConverter.GetBytes(((int)type << 16) | (int)id).CopyTo(bytes, 1);
			BitConverter.GetBytes(data.Length).CopyTo(bytes, 5);
			data.CopyTo(bytes, 9);
			int checksum = 0;
			foreach (byte b in data)
			{
				checksum += b;
			}
			// The checksum is the sum of the data bytes modulo 65536; for example, bytes 0x01 and
			// 0xFF sum to 0x0100.
			BitConverter.GetBytes((ushort)(checksum & 0xFFFF)).CopyTo(bytes, 9 + data.Length);
			return bytes;
		}
	}
}
