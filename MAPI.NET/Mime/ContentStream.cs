/*
 * Holds a MIME part's content in memory as decoded bytes, together with the transfer encoding and
 * content type that decide how those bytes are turned back into wire form. Raw data comes in
 * through the constructors, Write or WriteText; already-encoded data comes in through
 * WriteEncoded, which decodes Base64 or quoted-printable before storing. GetEncodedByteArray,
 * GetEncodedBody and ToString re-encode the whole buffer on the way out. The text and encoding
 * helpers copy the full content through ToByteArray and leave Position where it was, while writes
 * go to the current Position of the single inner stream.
 */
using System;
using System.IO;
using System.Text;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// In-memory stream holding a part's content and its transfer encoding.
	/// </summary>
	public class ContentStream : Stream
	{
		#region Fields
		/// <summary>
		/// Every constructor sets this to a MemoryStream, and all Stream members forward to it.
		/// </summary>
		private Stream baseStream;

		/// <summary>
		/// Defaults for the constructors that take no encoding or type; with SevenBit the encode
		/// and decode switches fall to their default branch and pass bytes through unchanged.
		/// </summary>
		private ContentTransferEncoding encoding = ContentTransferEncoding.SevenBit;
		private string contentType = "text/plain";
		#endregion

		#region Constructors
		public ContentStream()
		{
			baseStream = new MemoryStream();
		}

		public ContentStream(string contentType)
		{
			baseStream = new MemoryStream();
			this.contentType = contentType;
		}

		public ContentStream(ContentTransferEncoding encoding, string contentType, byte[] buffer, int offset, int length)
		{
			// Wraps length bytes of the caller's array starting at offset, with Position at 0; a
			// MemoryStream over an existing array cannot grow, so writing past its end throws
			// NotSupportedException.
			baseStream = new MemoryStream(buffer, offset, length);
			this.encoding = encoding;
			this.contentType = contentType;
		}

		public ContentStream(ContentTransferEncoding encoding, string contentType, byte[] buffer)
		{
			// Same as the constructor above but over the whole array, which is likewise fixed in
			// size.
			baseStream = new MemoryStream(buffer);
			this.encoding = encoding;
			this.contentType = contentType;
		}

		public ContentStream(ContentTransferEncoding encoding, string contentType)
		{
			baseStream = new MemoryStream();
			this.encoding = encoding;
			this.contentType = contentType;
		}
		#endregion

		#region Properties

		#region Property - ContentTransferEncoding 
		public ContentTransferEncoding Encoding
		{
			get{ return encoding; }
			set{ encoding = value; }
		}
		#endregion

		#region Property - ContentType
		public string ContentType
		{
			get{ return contentType; }
			set{ contentType = value; }
		}
		#endregion

		#endregion

		#region Method - ToByteArray
		public byte[] ToByteArray()
		{
			byte[] buffer = new Byte[Length];
			// Saves Position, reads all Length bytes from 0 and then restores it, so callers can
			// read the whole content without disturbing a read or write in progress.
			int oldPosition = (int)this.Position;
			this.Position = 0;        
			this.Read(buffer, 0, buffer.Length);
			this.Position = oldPosition;
			return buffer;
		}
		#endregion

		#region Stream Methods
		public override bool CanRead 
		{
			get { return baseStream.CanRead; }
		}
    
		public override bool CanSeek 
		{
			get { return baseStream.CanSeek; }
		}
    
		public override bool CanWrite 
		{
			get { return baseStream.CanWrite; }
		}
    
		public override long Length    
		{
			get { return baseStream.Length; }
		}

		public override void WriteByte(byte value)
		{
			baseStream.WriteByte( value );
		}

		public override int ReadByte()
		{
			return baseStream.ReadByte();
		}

		public int Available()
		{
			// Bytes left between Position and the end; for example, Length 10 at Position 4 gives
			// 6.
			return ((int)baseStream.Length  - (int)baseStream.Position);
		}

		public override void Close()
		{
			baseStream.Close();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return baseStream.Read( buffer, offset, count );
		}

		public string ReadText(int offset, int count)
		{
			// offset and count index the whole content from byte 0, not from Position, and they
			// count bytes rather than characters.
			byte[] buffer = this.ToByteArray();
			return System.Text.Encoding.Default.GetString( buffer, offset, count );
		}

		public string ReadTextToEnd()
		{
			// Decodes every byte with Encoding.Default regardless of Position, the same encoding
			// WriteText uses, so text round-trips.
			byte[] buffer = this.ToByteArray();
			return System.Text.Encoding.Default.GetString( buffer );
		}

		public override void Flush()
		{
			baseStream.Flush();
		}

		public override long Position
		{
			get 
			{
				return baseStream.Position;
			}

			set 
			{
				baseStream.Position = value;
			}
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			return baseStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			baseStream.SetLength(value);
		}

		public void WriteText(string text)
		{
			// Writes at the current Position rather than at the end; a stream built over a buffer
			// starts at Position 0.
			byte[] buffer = System.Text.Encoding.Default.GetBytes( text );
			baseStream.Write( buffer, 0, buffer.Length );
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			baseStream.Write( buffer, offset, count );
		}

		public void WriteEncoded(byte[] encodedBuffer, int offset, int count)
		{
			// Copies count bytes starting at offset.
			byte[] encodedData = new byte[ count ];
			System.Array.Copy( encodedBuffer, offset, encodedData, 0, encodedData.Length );
			
			byte[] temp;

			// Decodes according to the part's transfer encoding before storing, so the buffer
			// holds raw content; any encoding other than Base64 and quoted-printable is stored as
			// given.
			switch( encoding )
			{
				case ContentTransferEncoding.Base64:
					Mime.ContentEncodings.Base64 encoding64 = new ContentEncodings.Base64( contentType );
					temp = encoding64.Decode( encodedData );
					break;
				case ContentTransferEncoding.QuotedPrintable:
					Mime.ContentEncodings.QuotedPrintable encodingQuoted = new ContentEncodings.QuotedPrintable( contentType );
					temp = encodingQuoted.Decode( encodedData );
					break;
				case ContentTransferEncoding.Binary:
				default:
					temp = encodedData;
					break;
			}

			// Like Write, this writes at the current Position.
			this.baseStream.Write( temp, 0, temp.Length );
		}

		/// <summary>
		/// Encodes the whole content for the wire; encodings other than Base64 and quoted-printable
		/// return the raw bytes.
		/// </summary>
		public byte[] GetEncodedByteArray()
		{			
			byte[] buffer = ToByteArray();

			switch( encoding )
			{
				case ContentTransferEncoding.Base64:
					Mime.ContentEncodings.Base64 encoding64 = new ContentEncodings.Base64( contentType );
					return encoding64.Encode( buffer );
				case ContentTransferEncoding.QuotedPrintable:
					Mime.ContentEncodings.QuotedPrintable encodingQuoted = new ContentEncodings.QuotedPrintable( contentType );
					return encodingQuoted.Encode( buffer );
				case ContentTransferEncoding.Binary:
				default:
					return buffer;
			}
		}

		/// <summary>
		/// Makes the same choice as GetEncodedByteArray but returns text from each encoder's
		/// GetEncodedBody; the pass-through case turns the raw bytes into text with
		/// Encoding.Default.
		/// </summary>
		public string GetEncodedBody()
		{			
			byte[] buffer = ToByteArray();

			switch( encoding )
			{
				case ContentTransferEncoding.Base64:
					Mime.ContentEncodings.Base64 encoding64 = new ContentEncodings.Base64( contentType );
					return encoding64.GetEncodedBody( buffer );
				case ContentTransferEncoding.QuotedPrintable:
					Mime.ContentEncodings.QuotedPrintable encodingQuoted = new ContentEncodings.QuotedPrintable( contentType );
					return encodingQuoted.GetEncodedBody( buffer );
				case ContentTransferEncoding.Binary:
				default:
					return System.Text.Encoding.Default.GetString( buffer );
			}
		}
		#endregion

		#region ToString
		/// <summary>
		/// Matches GetEncodedBody case for case; Binary and the default branch both return the raw
		/// bytes as Encoding.Default text.
		/// </summary>
		public override string ToString()
		{
			byte[] buffer = ToByteArray();
			switch( encoding )
			{
				case ContentTransferEncoding.Base64:
					Mime.ContentEncodings.Base64 encoding64 = new ContentEncodings.Base64( contentType );
					return encoding64.GetEncodedBody( buffer );
				case ContentTransferEncoding.Binary:
					return System.Text.Encoding.Default.GetString( buffer );
				case ContentTransferEncoding.QuotedPrintable:
					Mime.ContentEncodings.QuotedPrintable encodingQuoted = new ContentEncodings.QuotedPrintable( contentType );
					return encodingQuoted.GetEncodedBody( buffer );
				default:
					return System.Text.Encoding.Default.GetString( buffer );				
			}
		}
		#endregion
	}
}
