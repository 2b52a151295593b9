using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;

namespace MAPI.NET.Mime.ContentEncodings
{
	/// <summary>
	/// Helper class to perform Quoted-Printable encoding of a string or byte array.  Quoted Printable encoding uses '=' to signify non-ACSII characters.
	/// </summary>
	public class QuotedPrintable : IContentEncoding
	{
		/// <summary>
		/// Any character not in this list, including space, tab, '=' and '.', is written as =XX in
		/// text mode; '=' must stay out of this list or decoding would read literal text as
		/// escapes.
		/// </summary>
		string CharsNotToEncode = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890(),?;:\r\n";
		string contentType = "text/plain";

		/// <summary>
		/// Instantiates a new instance of the QuotedPrintable class.
		/// </summary>
		/// <param name="contentType">Content type of the data to be encoded/decoded</param>
		public QuotedPrintable(string contentType)
		{
			this.contentType = contentType;
		}

		/// <summary>
		/// Returns the content transfer encoding ("quoted-printable")
		/// </summary>
		public string Name
		{
			get
			{
				return "quoted-printable";
			}
		}
		
		/// <summary>
		/// Decodes a byte array from quoted-printable encoded data.  Returns a byte array in the system default encoding.
		/// </summary>
		/// <param name="encodedBuffer">The data to be decoded</param>
		/// <returns>The decoded array.</returns>
		public byte[] Decode(byte[] encodedBuffer)
		{
			// Initialize a regex to search for hex values in the format '=24'
			Regex regEx = new Regex("(\\=([0-9A-F][0-9A-F]))", RegexOptions.IgnoreCase);
			ArrayList arry = new ArrayList();

			string encodedString = Encoding.Default.GetString(encodedBuffer);
			StringReader rdr = new StringReader(encodedString);

			string line = "";
			bool lineIsFullLine = false;
			// ReadLine drops the CR/LF, so each full line gets "\r\n" re-added below; a line
			// ending in '=' is a soft break and is joined to the next with nothing added.
			while((line = rdr.ReadLine()) != null)
			{
				// This line does not include the terminating \r\n - add this back on later if it checks out
				lineIsFullLine = true;
				if (line.EndsWith("="))
				{
					// Next line is not actually on a new line.. don't append the \r\n on this one
					line = line.Remove(line.Length - 1, 1);
					lineIsFullLine = false;
				}

				// Search through current line for hex values to decode
				MatchCollection c = regEx.Matches(line);
				if (c.Count > 0)
				{
					// First value to be decoded has been matched
					int start = 0;
					foreach (Match m in c)
					{
						// Copy everything from the end of the match to the start of next match and add to the current buffer
						string strTemp = line.Substring(start, m.Index - start);
						arry.AddRange(Encoding.Default.GetBytes(strTemp));
						start = m.Index + m.Length;

						// Get the value of the matched hex numer by selecting the 2nd item in the current match object, and convert it from a hex value to an  integer
						string strExtract = m.Groups[2].Value;
						// Two hex digits always give 0 to 255, so the byte cast below cannot
						// overflow; for example "=3D" gives 61.
						int intTemp = Convert.ToInt32(strExtract, 16);

						// Cast the integer value as a byte bec ause it should fit into a byte and add it to the current buffer
						arry.Add((byte)intTemp);
					}

					// Append remainder of the string that was no matched for encoding
					if (lineIsFullLine)
					{
						line = line.Substring(start) + "\r\n";
					}
					else
					{
						line = line.Substring(start);
					}
					arry.AddRange(Encoding.Default.GetBytes(line));
				}
				else
				{
					// No extended characters found
					if (lineIsFullLine)
					{
						line += "\r\n";
					}
					arry.AddRange(Encoding.Default.GetBytes(line));
				}
			}

			// Remove the "\r\n" added after the last line, where it was a full line
			if (lineIsFullLine)
			{
				arry.RemoveRange(arry.Count - 2, 2);
			}
			return (byte[])arry.ToArray(typeof(byte));
		}

		/// <summary>
		/// Encodes a string using the method referred to as "quoted-printable" in the RFC documentation.
		/// This encoding is used mostly for encoding textual data.  If the content type specified in this class's constructor is text/*, then the string will be treated as text data, and non-ACSII characters will be encoded, as well as extended ASCII characters.
		/// If the content type is not text, then all data will be encoded using quoted-printable.
		/// </summary>
		/// <param name="decodedBuffer">Array of binary data to be encoded</param>
		/// <returns>Array of ASCII encoded data</returns>
		public byte[] Encode(byte[] decodedBuffer)
		{
			// Text content is converted to a string and encoded character by character; any other
			// content type has every byte escaped, so three output bytes stand for each input
			// byte.
			if (Utils.IsContentType(this.contentType, "text/*"))
			{
				// Treat as text data
				return Encoding.Default.GetBytes(this.Encode(Encoding.Default.GetString(decodedBuffer)));
			}
			else
			{
				// Not text data - encode everything
				string encodedData = "";
				for (int i = 0; i < decodedBuffer.Length; i++)
				{
					int intBuffer = decodedBuffer[i];
					encodedData += string.Format("={0}", intBuffer.ToString("X2")); // x represents "HEX ALPHA", 2 is number of values for each char. Single char would display 'x0' instead of '00'
				}
				return Encoding.Default.GetBytes(encodedData);
			}
		}
	
		/// <summary>
		/// Decodes a string from quoted-printable
		/// </summary>
		/// <param name="encodedString">String to be decoded from quoted-printable</param>
		/// <returns>Decoded string</returns>
		public string Decode(string encodedString)
		{
			string unencodedString = "";
			StringReader rdr = new StringReader(encodedString);
			string line = "";
			bool lineIsFullLine = false;
			// As in the byte version, hard line breaks come back as "\r\n" between lines; a
			// trailing '=' is a soft break and joins the next line.
			while((line = rdr.ReadLine()) != null)
			{
				// Soft line breaks in quoted-printable are marked with a trailing '='
				if (line.EndsWith("="))
				{
					unencodedString += HexDecoder(line.Remove(line.Length - 1, 1));
					lineIsFullLine = false;
				}
				else
				{
					unencodedString += HexDecoder(line) + "\r\n";
					lineIsFullLine = true;
				}
			}
			// The "\r\n" after the last line, where it was a full line, is not part of the text
			if (lineIsFullLine)
			{
				unencodedString = unencodedString.Remove(unencodedString.Length - 2, 2);
			}
			return unencodedString;
		}

		/// <summary>
		/// Encodes a string to a quoted-printable string.  Encodes text differently if the content type specified in this class's constructor is text/*.
		/// </summary>
		/// <param name="decodedString">String to encode</param>
		/// <returns>Quoted-printable encoded string</returns>
		public string Encode(string decodedString)
		{
			string encodedData = "";
			if (Utils.IsContentType(this.contentType, "text/*"))
			{
				// Encode only non-text data.
				// Alpha-numeric characters, a few punctuation marks and line breaks pass straight through
				foreach (char c2 in decodedString)
				{
					if (this.CharsNotToEncode.IndexOf(c2) >= 0)
					{
						// No need to encode
						encodedData += c2;
					}
					else
					{
						// Encode as quoted printable, one =XX per byte of the character in the default code page
						foreach (byte b in Encoding.Default.GetBytes(c2.ToString()))
						{
							encodedData += string.Format("={0}", b.ToString("X2")); // x represents "HEX ALPHA", 2 is number of values for each char. Single char would display 'x0' instead of '00'
						}
					}
				}
			}
			else
			{
				// Encode all string data
				// Everything gets encoded.
				foreach (char c2 in decodedString)
				{
					encodedData += string.Format("={0}", ((int)c2).ToString("X2")); // x represents "HEX ALPHA", 2 is number of values for each char. Single char would display 'x0' instead of '00'
				}
			}
			return encodedData;
		}

		/// <summary>
		/// Calls Encode on the inputted string and formats the String propery for email messages.
		/// </summary>
		/// <param name="unencodedString">The string to be encoded for email</param>
		/// <returns>Formatted encoded string for emial usage</returns>
		public string GetEncodedBody(string unencodedString)
		{
			string body = this.Encode(unencodedString);
			body = Utils.FormatQuotedPrintable(body);
			return body;
		}

		/// <summary>
		/// Calls Encode on the inputted string and formats the String propery for email messages.
		/// </summary>
		/// <param name="unencodedBuffer">The data to be encoded for email</param>
		/// <returns>Formatted encoded string for emial usage</returns>
		public string GetEncodedBody(byte[] unencodedBuffer)
		{
			string body = Encoding.Default.GetString(this.Encode(unencodedBuffer));
			body = Utils.FormatQuotedPrintable(body);
			return body;
		}

		private string HexDecoderEvaluator(Match m) 
		{
			string strTemp = m.Groups[2].Value;
			int intTemp = Convert.ToInt32(strTemp, 16);
			// Each =XX becomes the char with that code (0 to 255), not a byte from the default
			// code page, so the result is the Latin-1 reading of the escaped bytes.
			return((char)intTemp).ToString();
		}

		private string HexDecoder (string line)
		{
			// Initialize a regex to search for hex values in the format '=24'
			Regex regx = new Regex("(\\=([0-9A-F][0-9A-F]))", RegexOptions.IgnoreCase);
			return regx.Replace(line, new MatchEvaluator(HexDecoderEvaluator));
		}
	}

}
