/*
 * Wraps a byte array in a read-only MemoryStream and adds bounds-checked little-endian readers
 * that advance the position.
 */
using System.IO;

namespace MAPI.NET
{
	/// <summary>
	/// A TNEF (winmail.dat) stream, read little-endian by TNEFMessage.
	/// </summary>
	public class TNEFStream : MemoryStream
	{
		public TNEFStream(byte[] data) : base(data, false)
		{
		}

		internal byte[] ReadBytes(int count)
		{
			// A negative count or one past the end throws here, so a corrupt length field fails
			// before any buffer is allocated.
			if (count < 0 || count > Length - Position)
			{
				throw new IOException("TNEF stream ends inside an attribute");
			}
			byte[] data = new byte[count];
			Read(data, 0, count);
			return data;
		}

		internal int ReadU16()
		{
			return Utils.GetU16(ReadBytes(2), 0);
		}

		internal int ReadU32()
		{
			return Utils.GetU32(ReadBytes(4), 0);
		}
	}
}
