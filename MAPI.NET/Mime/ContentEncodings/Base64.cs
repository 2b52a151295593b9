using System;
using System.Text;

namespace MAPI.NET.Mime.ContentEncodings
{
	/// <summary>
	/// Simple class to help with BASE 64 encoding.
	/// </summary>
	public class Base64 : IContentEncoding
	{
		string contentType = "binary";

		/// <summary>
		/// Instantiates a new instance of the Base64 class.
		/// </summary>
		/// <param name="contentType">Content type of the data to be encoded/decoded</param>
		public Base64(string contentType)
		{
			this.contentType = contentType;
		}

		/// <summary>
		/// Returns the encoding scheme name ("base64")
		/// </summary>
		public string Name
		{
			get
			{
				return "base64";
			}
		}

		/// <summary>
		/// Decodes a byte array from base 64 encoded data.  The byte array param inputted is treated as a base 64 ascii string.
		/// </summary>
		/// <param name="encodedBuffer">The data to be decoded</param>
		/// <returns>The decoded data array</returns>
		public byte[] Decode(byte[] encodedBuffer)
		{
			// The input bytes are read back as text with the system default code page before
			// Base64 parsing; Convert.FromBase64String throws FormatException on any character
			// outside the Base64 alphabet or a bad length, and ignores whitespace such as the CRLF
			// wrapping added by GetEncodedBody.
			return Convert.FromBase64String(Encoding.Default.GetString(encodedBuffer));
		}

		/// <summary>
		/// Encodes a byte array to base 64 encoded data.  The resulting output is an ascii string in a byte array.
		/// </summary>
		/// <param name="unencodedBuffer">The data to be encoded</param>
		/// <returns>The encoded data array</returns>
		public byte[] Encode(byte[] unencodedBuffer)
		{
			string strTemp = Convert.ToBase64String(unencodedBuffer);
			// Base64 output is pure ASCII, so converting it with the default code page yields one
			// byte per character.
			return Encoding.Default.GetBytes(strTemp);
		}

		/// <summary>
		/// Decodes a base 64 encoded string into a normal string using the system default encoding.
		/// </summary>
		/// <param name="encodedString">The base 64 encoded string to be decoded</param>
		/// <returns>The decoded string</returns>
		public string Decode(string encodedString)
		{
			// The decoded bytes are read with the system default code page, so text encoded on a
			// machine with a different code page can come back changed.
			return Encoding.Default.GetString(Convert.FromBase64String(encodedString));
		}

		/// <summary>
		/// Encodes a normal string to base 64 using the system default encoding
		/// </summary>
		/// <param name="unencodedString">The string to be encoded</param>
		/// <returns>The base 64 encoded string</returns>
		public string Encode(string unencodedString)
		{
			return Convert.ToBase64String(Encoding.Default.GetBytes(unencodedString));
		}

		/// <summary>
		/// Calls Encode() on the inputted string, and then wraps the results for email purposes.
		/// </summary>
		/// <param name="unencodedString">String to be encoded for email</param>
		/// <returns>Base64 encoded string for emial message body</returns>
		public string GetEncodedBody(string unencodedString)
		{
			string strBody = this.Encode(unencodedString);
			strBody = Utils.FormatEncodedBaseString(strBody);
			return strBody;
		}

		/// <summary>
		/// Calls Encode() on the inputted string, and then wraps the results for email purposes.
		/// </summary>
		/// <param name="unencodedBuffer">Array of data to be encoded for email</param>
		/// <returns>Base64 encoded string formatted properly for emial message body</returns>
		public string GetEncodedBody(byte[] unencodedBuffer)
		{
			// The encoded bytes are turned back into a string only so the line wrapping in
			// Utils.FormatEncodedBaseString can work on text.
			string strTemp = Encoding.Default.GetString(this.Encode(unencodedBuffer));
			strTemp = Utils.FormatEncodedBaseString(strTemp);
			return strTemp;
		}
	}

}
