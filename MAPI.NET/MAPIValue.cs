using System;
using System.Text;

namespace MAPI.NET
{
	/// <summary>
	/// One value of a MAPIProperty. Value holds: short, int, float, bool, double, long or
	/// DateTime for the fixed types, string for both string types, byte[] for binary, object,
	/// CLSID and any other type.
	/// </summary>
	public class MAPIValue : MarshalByRefObject
	{
		private MAPIPropertyType type;
		private object value;

		public MAPIPropertyType Type
		{
			get { return type; }
		}

		/// <summary>
		/// A string property given bytes (as the body setters give them) stores them as default
		/// code page text.
		/// </summary>
		public object Value
		{
			get { return value; }
			set
			{
				if (IsString && value is byte[])
				{
					this.value = Utils.RemoveTerminatingNulls(Encoding.Default.GetString((byte[])value));
				}
				else
				{
					this.value = value;
				}
			}
		}

		private bool IsString
		{
			get { return type == MAPIPropertyType.PT_STRING || type == MAPIPropertyType.PT_UNICODE_STRING; }
		}

		public MAPIValue(MAPIPropertyType type, object value)
		{
			this.type = type & ~MAPIPropertyType.MV_FLAG;
			Value = value;
		}

		/// <summary>
		/// Reads a value of the given type from length bytes at offset, as a TNEF property block
		/// stores it.
		/// </summary>
		public MAPIValue(MAPIPropertyType type, byte[] buffer, int offset, int length)
		{
			this.type = type & ~MAPIPropertyType.MV_FLAG;
			switch (this.type)
			{
				case MAPIPropertyType.PT_SHORT:
					value = BitConverter.ToInt16(buffer, offset);
					break;
				case MAPIPropertyType.PT_INT:
				case MAPIPropertyType.PT_ERROR:
					value = BitConverter.ToInt32(buffer, offset);
					break;
				case MAPIPropertyType.PT_FLOAT:
					value = BitConverter.ToSingle(buffer, offset);
					break;
				case MAPIPropertyType.PT_BOOLEAN:
					value = BitConverter.ToInt16(buffer, offset) != 0;
					break;
				case MAPIPropertyType.PT_DOUBLE:
				case MAPIPropertyType.PT_APPTIME:
					value = BitConverter.ToDouble(buffer, offset);
					break;
				case MAPIPropertyType.PT_CURRENCY:
				case MAPIPropertyType.PT_LONGLONG:
					value = BitConverter.ToInt64(buffer, offset);
					break;
				case MAPIPropertyType.PT_SYSTIME:
					value = DateTime.FromFileTimeUtc(BitConverter.ToInt64(buffer, offset));
					break;
				case MAPIPropertyType.PT_STRING:
					value = Utils.BuildString(buffer, offset, length);
					break;
				case MAPIPropertyType.PT_UNICODE_STRING:
					value = Utils.RemoveTerminatingNulls(Encoding.Unicode.GetString(buffer, offset, length));
					break;
				default:
					byte[] data = new byte[length];
					Array.Copy(buffer, offset, data, 0, length);
					value = data;
					break;
			}
		}

		/// <summary>
		/// The value's bytes as MAPIProperties writes them after the type, id, count and length:
		/// fixed types in their size, strings null-terminated in the (characters + 1) * 2 bytes
		/// that MAPIProperties gives as their length, variable types padded to 4 bytes.
		/// </summary>
		public byte[] GetBytes()
		{
			byte[] data;
			switch (type)
			{
				case MAPIPropertyType.PT_SHORT:
					data = BitConverter.GetBytes(Convert.ToInt16(value));
					break;
				case MAPIPropertyType.PT_INT:
				case MAPIPropertyType.PT_ERROR:
					data = BitConverter.GetBytes(Convert.ToInt32(value));
					break;
				case MAPIPropertyType.PT_FLOAT:
					data = BitConverter.GetBytes(Convert.ToSingle(value));
					break;
				case MAPIPropertyType.PT_BOOLEAN:
					data = BitConverter.GetBytes(Convert.ToBoolean(value) ? 1 : 0);
					break;
				case MAPIPropertyType.PT_DOUBLE:
				case MAPIPropertyType.PT_APPTIME:
					data = BitConverter.GetBytes(Convert.ToDouble(value));
					break;
				case MAPIPropertyType.PT_CURRENCY:
				case MAPIPropertyType.PT_LONGLONG:
					data = BitConverter.GetBytes(Convert.ToInt64(value));
					break;
				case MAPIPropertyType.PT_SYSTIME:
					DateTime time = (DateTime)value;
					// Times before 1601 have no FILETIME; they are written as 0.
					data = BitConverter.GetBytes(time.Year < 1601 ? 0L : time.ToFileTimeUtc());
					break;
				case MAPIPropertyType.PT_STRING:
				case MAPIPropertyType.PT_UNICODE_STRING:
					string text = (value ?? "").ToString();
					data = new byte[(text.Length + 1) * 2];
					byte[] chars = (type == MAPIPropertyType.PT_STRING) ? Encoding.Default.GetBytes(text) : Encoding.Unicode.GetBytes(text);
					Array.Copy(chars, data, Math.Min(chars.Length, data.Length - 1));
					return Pad(data);
				case MAPIPropertyType.PT_OBJECT:
				case MAPIPropertyType.PT_BINARY:
					return Pad((byte[])value ?? new byte[0]);
				default:
					data = (byte[])value;
					break;
			}
			return data;
		}

		private static byte[] Pad(byte[] data)
		{
			byte[] padded = new byte[(data.Length + 3) / 4 * 4];
			Array.Copy(data, padded, data.Length);
			return padded;
		}

		public override string ToString()
		{
			return value == null ? "null" : value.ToString();
		}
	}
}
