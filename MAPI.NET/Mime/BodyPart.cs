using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// Provides encapsulation of a MIME body part of a MIME message.
	/// </summary>
	public class BodyPart : MarshalByRefObject
	{
		protected bool isTNEFPart = false;
		protected string partBoundry = null;
		protected FieldCollection fields = new FieldCollection();
		protected BodyParts bodyParts = new BodyParts();
		protected ContentStream body = new ContentStream();
		protected TNEFMessage tnefMsg = null;

		#region Properties

		/// <summary>
		/// Gets or sets the charset of the body part.
		/// </summary>
		public string Charset
		{
			get
			{
				return this.GetFieldParameterValue("Content-Type", "charset");
			}
			set
			{
				this.SetFieldParameterValue("Content-Type", "charset", value);
			}
		}

		/// <summary>
		/// Gets or sets the Content-Class for the body part.  This property can be used to determine if the Body Part is a TNEF stream.
		/// </summary>
		public string ContentClass
		{
			get
			{
				return this.GetFieldValue("Content-Class");
			}
			set
			{
				this.SetFieldValue("Content-Class", value);
			}
		}
		
		/// <summary>
		/// Gets or sets the Content-Type for the body part.
		/// </summary>
		public string ContentType
		{
			get
			{
				// A missing Content-Type header reads as "text/plain", so ContentType is never
				// null from this getter.
				if (this.Fields.ContainsKey("Content-Type"))
					return GetFieldValue("Content-Type");
				else
					return "text/plain";
			}
			set
			{
				SetFieldValue("Content-Type", value);
				// Keeps the body stream's content type in step, because the encoders choose text
				// or binary handling from it.
				this.body.ContentType = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the <see cref="MAPI.NET.Mime.ContentTransferEncoding"/> of the body part.
		/// </summary>
		public ContentTransferEncoding ContentTransferEncoding
		{
			get
			{
				// A missing or unrecognised header value falls back to SevenBit; the comparison
				// ignores case.
				switch ((this.GetFieldValue("Content-Transfer-Encoding") ?? "").ToLower())
				{
					case "base64":
						return ContentTransferEncoding.Base64;
					case "binary":
						return ContentTransferEncoding.Binary;
					case "quoted-printable":
						return ContentTransferEncoding.QuotedPrintable;
					case "8bit":
						return ContentTransferEncoding.EightBit;
					default:
						return ContentTransferEncoding.SevenBit;
				}
			}
			set
			{
				switch (value)
				{
					case ContentTransferEncoding.Base64:
						this.SetFieldValue("Content-Transfer-Encoding", "base64");
						break;
					case ContentTransferEncoding.Binary:
						this.SetFieldValue("Content-Transfer-Encoding", "binary");
						break;
					case ContentTransferEncoding.QuotedPrintable:
						this.SetFieldValue("Content-Transfer-Encoding", "quoted-printable");
						break;
					case ContentTransferEncoding.EightBit:
						this.SetFieldValue("Content-Transfer-Encoding", "8bit");
						break;
					case ContentTransferEncoding.SevenBit:
					default:
						this.SetFieldValue("Content-Transfer-Encoding", "7bit");
						break;
				}
				// Setting the encoding replaces the body stream with a new empty one, so any body
				// already written is dropped; set the encoding before writing the body.
				this.body = new ContentStream(value, this.ContentType);
			}
		}

		/// <summary>
		/// Gets or sets the file name for this body part - usually assigned to attachment content.
		/// </summary>
		public string FileName
		{
			get
			{
				return this.GetFieldParameterValue("Content-Disposition", "filename");
			}
			set
			{
				// Creates a Content-Disposition header with the value "attachment" if missing, and
				// otherwise overwrites its value with "attachment".
				this.SetFieldParameterValue("Content-Disposition", "filename", "attachment", value);
			}
		}

		/// <summary>
		/// Gets or sets the collection of fields for the current body part.
		/// </summary>
		public FieldCollection Fields
		{
			get
			{
				return this.fields;
			}
			set
			{
				this.fields = value;
			}
		}

		/// <summary>
		/// Gets the collection of child body parts for the current body part.
		/// </summary>
		public BodyParts BodyParts
		{
			get
			{
				return this.bodyParts;
			}
			set
			{
				this.bodyParts = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the current body parts boundry tag.  This value is required to separate bosy parts while encoding MIME messages.
		/// </summary>
		public string PartBoundry
		{
			get
			{
				return this.partBoundry;
			}
			set
			{
				this.partBoundry = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the current body part is a TNEF message stream.
		/// </summary>
		public bool IsTNEFPart
		{
			get
			{
				return this.isTNEFPart;
			}
			set
			{
				this.isTNEFPart = value;
			}
		}

		/// <summary>
		/// Gets or sets the content stream holding the body of the current body part.
		/// </summary>
		public ContentStream Body
		{
			get
			{
				return this.body;
			}
			set
			{
				this.body = value;
			}
		}
		
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the BodyPart class.
		/// </summary>
		public BodyPart()
		{
		}

		/// <summary>
		/// Initializes a new instance of the BodyPart class setting the IsTNEFPart property to the value of the specified boolean.
		/// </summary>
		/// <param name="TNEFPart">Boolean (true/false) value to set the IsTNEFPart property to.</param>
		public BodyPart(bool TNEFPart)
		{
			this.isTNEFPart = TNEFPart;
		}

		/// <summary>
		/// Initializes a new instance of the BodyPart class parsing the MIME message body in the inputted byte array.
		/// </summary>
		/// <param name="messageData">MIME message body, including all child body parts</param>
		public BodyPart(byte[] messageData)
		{
			// Headers are parsed first and ReadFields runs again afterwards, since ParseContent
			// also calls ReadFields before parsing the body.
			this.ParseContent(messageData);
			this.ReadFields();
		}

		/// <summary>
		/// Initializes a new instance of the BodyPart class parsing the MIME message body in the inputted string.  The string is then converted into a byte array using the system default encoding.
		/// </summary>
		/// <param name="messageData">MIME messsage body, including all child body parts</param>
		public BodyPart(string messageData)
		{
			this.ParseContent(Encoding.Default.GetBytes(messageData));
			this.ReadFields();
		}
		
		/// <summary>
		/// Initializes a new instance of the BodyPart class instantiating content fields to the inputted values.
		/// </summary>
		/// <param name="fields">Field collection to associate with the current body part</param>
		/// <param name="encoding">Content transfer encoding the given body is in</param>
		/// <param name="unencodedBody">Body of the current body part (the actual message)</param>
		public BodyPart(FieldCollection fields, ContentTransferEncoding encoding, byte[] unencodedBody)
		{
			this.fields = fields;
			// The encoding must be set before ParseBody, because the setter swaps in a fresh body
			// stream that ParseBody then writes into.
			this.ContentTransferEncoding = encoding;
			this.ParseBody(unencodedBody);
			this.ReadFields();
		}
		
		/// <summary>
		/// Initializes a new instance of the BodyPart class instantiating content fields and the body message to the inputted values.
		/// </summary>
		/// <param name="fields">Field collection to associate with the current body part</param>
		/// <param name="encoding">Content transfer encoding that the given body is in</param>
		/// <param name="body">Body of the current body part (the actual message)</param>
		public BodyPart(FieldCollection fields, ContentTransferEncoding encoding, string body)
		{
			this.fields = fields;
			this.ContentTransferEncoding = encoding;
			byte[] buffer = Encoding.Default.GetBytes(body);
			this.ParseBody(buffer);
			this.ReadFields();
		}
		
		/// <summary>
		/// Initializes a new instance of the BodyPart class instantiating content fields, body message, and child body parts to the inputted values.
		/// </summary>
		/// <param name="fields">Field collection to associate with the current body part</param>
		/// <param name="parts">Child body parts to associate with the current body part</param>
		/// <param name="encoding">Content transfer encoding that the given body is in</param>
		/// <param name="unencodedBody">Body of the current body part (the actual message)</param>
		public BodyPart(FieldCollection fields, BodyParts parts, ContentTransferEncoding encoding, byte[] unencodedBody)
		{
			this.fields = fields;
			this.bodyParts = parts;
			this.ContentTransferEncoding = encoding;
			this.ParseBody(unencodedBody);
			this.ReadFields();
		}
		
		/// <summary>
		/// Initializes a new instance of the BodyPart class instantiating content fields, body message, and child body parts to the inputted values.
		/// </summary>
		/// <param name="fields">Field collection to associate with the current body part</param>
		/// <param name="parts">Child body parts to associate with the current body part</param>
		/// <param name="encoding">Content transfer encoding that the given body is in</param>
		/// <param name="body">Body of the current body part (the actual message)</param>
		public BodyPart(FieldCollection fields, BodyParts parts, ContentTransferEncoding encoding, string body)
		{
			this.fields = fields;
			this.bodyParts = parts;
			this.ContentTransferEncoding = encoding;
			byte[] buffer = Encoding.Default.GetBytes(body);
			this.ParseBody(buffer);
			this.ReadFields();
		}

		#endregion

		/// <summary>
		/// Reads and stores fields from the BodyPart.Fields collection.
		/// </summary>
		protected virtual void ReadFields()
		{
			// A Content-Type of application/ms-tnef marks the part as TNEF; since ContentType is
			// never null, every other type clears the flag.
			if (this.IsContentType("application/ms-tnef"))
			{
				// Tnef Body part contains appropriate files contained in an encoded stream
				this.isTNEFPart = true;
			}
			else if (this.ContentType != null)
			{
				this.isTNEFPart = false;
			}

			// Replaces the body stream whenever the header encoding differs from the stream's,
			// which drops any body content already held.
			if (this.body.Encoding != this.ContentTransferEncoding)
			{
				this.body = new ContentStream(this.ContentTransferEncoding, this.ContentType);
			}
		}

		public bool IsContentType(string contentType)
		{
			return Utils.IsContentType(this.ContentType, contentType);
		}

		/// <summary>
		/// Parses an unencoded message body, setting collections and properties in the class as required for the body part.
		/// </summary>
		/// <param name="unencodedBody">Unencoded message body</param>
		protected void ParseBody(byte[] unencodedBody)
		{
			Encoding enc = Encoding.Default;
			string strData = Encoding.Default.GetString(unencodedBody);

			StringReader sr = new StringReader(strData);
			string line = "";

			// Check first field to see if this is a multipart encoding
			// If this is a multipart encoding - then search for the boundry tag
			// Initialize booleant to assume the whole document is one single text body
			bool isOneLine = true;
			
			if (IsContentType("multipart/*"))
			{
				// Only the indexer result is null-checked here; if Content-Type were missing while
				// IsContentType still matched, this line would throw.
				string boundry = this.Fields["Content-Type"].Parameters["boundary"];

				if (boundry != null && boundry != "")
				{
					// Initialize a counter to count bytes between start of body parts - initialize to zero because of the next loop :)
					int counter = 0;

					// Initialize a marker to note the start of each body part
					int marker = -1;
					
					// Scan through lines of mssage looking for boundry tags between body parts
					while((line = sr.ReadLine()) != null)
					{
						// The boundary must start the trimmed line, so both "--b" and the closing
						// "--b--" match; any other text is kept as preamble or part data.
						Regex r = new Regex("^--" + Regex.Escape(boundry) + ".*");
						Match m = r.Match(line.Trim());
						if (m.Success)
						{
							// Start of new body part - previous body part is done - parse it
							if (marker > 0)
							{
								// Send body part to another class to parse finish tags
								byte[] bDat = new byte[counter - marker];
								Array.Copy(unencodedBody, marker, bDat, 0, bDat.Length);	
								BodyPart part = new BodyPart(bDat);
								part.PartBoundry = boundry;
								this.bodyParts.Add(part);
								

								// Boolean thing to assume whole message is one body part until proven otherwise
								isOneLine = true;
							}
							else if (!isOneLine)
							{
								this.body.Write(unencodedBody, 0, counter);

								// Boolean thign to assume whole message is one body part until proven otherwise
								isOneLine = true;
							}

							// Increment counter variable to next timew around and initialize marker to current point in stream
							counter += enc.GetByteCount(line + "\r\n");
							marker = counter;
						}
						else
						{
							// Check for blank lines outside of one of the designated body parts
							if (line.Trim() != "")
							{
								isOneLine = false;
							}
							
							// Nothing much going on here - increment counter by string length
							counter += enc.GetByteCount(line + "\r\n");
						}
					}
				}
				else
				{
					// Scan through lines of message looking for things in this body part outside of any multipart tags
					while((line = sr.ReadLine()) != null)
					{
						// Check for blank lines outside of one of the designated body parts
						if (line.Trim() != "")
						{
							isOneLine = false;
							break;
						}
					}

					if (!isOneLine)
					{
						this.body.Write(unencodedBody, 0, unencodedBody.Length);
					}
				}
			}
			else
			{
				// Scan through lines of message looking for things in this body part outside of any multipart tags
				while((line = sr.ReadLine()) != null)
				{
					// Check for blank lines outside of one of the designated body parts
					if (line.Trim() != "")
					{
						isOneLine = false;
						break;
					}
				}

				// If this is not a multipart.. the body contains only one part
				if (!isOneLine)
				{
					this.body.Write(unencodedBody, 0, unencodedBody.Length);
				}
			}
		}

		/// <summary>
		/// This method differs from ParseBody() because it parses a body into an encoded stream. This is important because the rest of the body part and child body parts need to be available in unencoded form.
		/// ParseBody encodes the body with a size rule that makes sure to leave body parts and everything but the current body part alone.
		/// </summary>
		/// <param name="encodedBody">Body to be parsed in encoded form</param>
		protected void ParseBodyEncoded(byte[] encodedBody)
		{
			// Same splitting as ParseBody, but it runs on the raw encoded body and writes the
			// result through WriteEncoded, so the stream holds data as sent.
			Encoding enc = Encoding.Default;
			string strData = Encoding.Default.GetString(encodedBody);

			StringReader sr = new StringReader(strData);
			string line = "";

			// Check first field to see if this is a multipart encoding
			// If this is a multipart encoding - then search for the boundry tag
			// Initialize booleant to assume the whole document is one single text body
			bool isOneLine = true;

			// Create a memory stream to hold the unencoded body (so that it can be tampered with)
			MemoryStream ms = new MemoryStream();
			
			if (IsContentType("multipart/*"))
			{
				string boundry = this.Fields["Content-Type"].Parameters["boundary"];

				if (boundry != null && boundry != "")
				{
					// Initialize a counter to count bytes between start of body parts - initialize to zero because of the next loop :)
					int counter = 0;

					// Initialize a marker to note the start of each body part
					int marker = -1;
					
					// Scan through lines of mssage looking for boundry tags between body parts
					while((line = sr.ReadLine()) != null)
					{
						// This pattern has no "^" anchor, so a boundary string appearing anywhere
						// inside a line also counts as a boundary.
						Regex r = new Regex("--" + Regex.Escape(boundry) + ".*");
						Match m = r.Match(line.Trim());
						if (m.Success)
						{
							// Start of new body part - previous body part is done - parse it
							if (marker > 0)
							{
								// Send body part to another class to parse finish tags. The line break
								// before the boundary, and the blank line ToString writes there, are
								// left out; a part that ends without the blank line keeps its data.
								int partLength = counter - marker;
								for (int n = 0; n < 2 && partLength >= 2 && encodedBody[marker + partLength - 2] == '\r' && encodedBody[marker + partLength - 1] == '\n'; n++)
								{
									partLength -= 2;
								}
								byte[] bDat = new byte[partLength];
								Array.Copy(encodedBody, marker, bDat, 0, bDat.Length);	
								BodyPart part = new BodyPart(bDat);
								part.PartBoundry = boundry;
								this.bodyParts.Add(part);
								isOneLine = true;
							}
							else if (!isOneLine)
							{
								// The preamble before the first boundary is copied without its
								// last two line breaks; it is only kept when it held non-blank
								// text.
								ms.Write(encodedBody, 0, counter - enc.GetByteCount("\r\n") * 2);

								// Boolean thign to assume whole message is one body part until proven otherwise
								isOneLine = true;
							}

							// Increment counter variable to next timew around and initialize marker to current point in stream
							counter += enc.GetByteCount(line + "\r\n");
							marker = counter;
						}
						else
						{
							// Check for blank lines outside of one of the designated body parts
							if (line.Trim() != "")
							{
								isOneLine = false;
							}
							
							// Nothing much going on here - increment counter by string length
							counter += enc.GetByteCount(line + "\r\n");
						}
					}
				}
				else
				{
					// Scan through lines of message looking for things in this body part outside of any multipart tags
					while((line = sr.ReadLine()) != null)
					{
						// Check for blank lines outside of one of the designated body parts
						if (line.Trim() != "")
						{
							isOneLine = false;
							break;
						}
					}

					if (!isOneLine)
					{
						ms.Write(encodedBody, 0, encodedBody.Length);
					}
				}
			}
			else
			{
				// Scan through lines of message looking for things in this body part outside of any multipart tags
				while((line = sr.ReadLine()) != null)
				{
					// Check for blank lines outside of one of the designated body parts
					if (line.Trim() != "")
					{
						isOneLine = false;
						break;
					}
				}

				// If this is not a multipart.. the body contains only one part
				if (!isOneLine)
				{
					ms.Write(encodedBody, 0, encodedBody.Length);
				}
			}

			// Write to new body stream
			ms.Flush();
			ms.Position = 0;
			byte[] buffer = new byte[ms.Length];
			ms.Read(buffer, 0, buffer.Length);
			ms.Close();
			// The collected bytes are stored as already encoded; an empty MemoryStream still makes
			// a zero-length call.
			this.body.WriteEncoded(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Parses a full message body into MimeBodyPart objects and populates the post MimeMessage object and its child objects with the required information.
		/// </summary>
		/// <param name="buffer">Byte buffer - contains encoded full MIME message body</param>
		protected void ParseContent(byte[] buffer)
		{
			Encoding enc = Encoding.Default;

			// The byte counts below take every line break as CRLF: a bare LF, as in mail written
			// with Unix line breaks, is read as CRLF.
			MemoryStream crlf = new MemoryStream(buffer.Length);
			for (int i = 0; i < buffer.Length; i++)
			{
				if (buffer[i] == '\n' && (i == 0 || buffer[i - 1] != '\r'))
				{
					crlf.WriteByte((byte)'\r');
				}
				crlf.WriteByte(buffer[i]);
			}
			buffer = crlf.ToArray();
			
			string strData = enc.GetString(buffer);
			StringReader sr = new StringReader(strData);
			string line = "";

			// Byte count of the header lines read so far
			int headerLength = 0;
			
			// Mime field marker for assigning subsequent parameter values to the correct field object
			Field mimeFld = null;

			while((line = sr.ReadLine()) != null)
			{
				// Get new line count for parsing body part
				headerLength += enc.GetByteCount(line + "\r\n");

				// Empty line = we are at the start of the body part
				if (line.Trim() == "")
				{
					break;
				}

				// This fixes possible end character error
				if (line.Trim().EndsWith(";"))
					line = line.Trim().Remove(line.Trim().Length - 1, 1);
				
				// Parse new line for field or property
				string name = "";
				string val = "";
				
				// Initialize a regex to match on the new MIME header tag for a field
				Regex r = new Regex(@"^\s*[a-zA-Z0-9_\-\.]+:.*");
				Match m = r.Match(line);
				if (m.Success)
				{
					// This is a new field
					name = line.Substring(0, line.IndexOf(":")).Trim();
					val = line.Substring(line.IndexOf(":") + 1).Trim();
					
					// Check for additional values on the current line - parameters must be split
					if (val.IndexOf(";") > 0)
					{
						// Splitting on ';' breaks quoted parameter values that contain ';'.
						string[] strVals = val.Split(';');

						// First value is the actual field value for the name
						val = strVals[0].Trim();
						mimeFld = new Field(name, val);
						this.fields.Add(mimeFld);

						// Add rest as parameters to the current parameter collection
						for (int i = 1; i < strVals.Length; i++)
						{
							string strParamPair = strVals[i];
							if (strParamPair.IndexOf("=") > 0)
							{
								string paramName = strParamPair.Substring(0, strParamPair.IndexOf("=")).Trim();
								string paramVal = strParamPair.Substring(strParamPair.IndexOf("=") + 1).Trim().Trim('"');
								mimeFld.Parameters.Add(paramName, paramVal);
							}
						}
					}
					else
					{
						mimeFld = new Field(name, val);
						this.fields.Add(mimeFld);
					}
				}
				else
				{
					// This is a param for the previous field value
					if (line.IndexOf("=") > 0)
					{
						name = line.Substring(0, line.IndexOf("=")).Trim();
						val = line.Substring(line.IndexOf("=") + 1).Trim();
						if (val.StartsWith("\"") && val.EndsWith("\""))
						{
							val = val.Remove(0, 1);
							val = val.Remove(val.Length - 1, 1);
						}
					}
					else
					{
						val = line;
					}
					// Add to previous field's parameters
					if (name != "" && val != "")
					{
						// mimeFld is null if the first header line is a continuation line, so that
						// case throws NullReferenceException here.
						mimeFld.Parameters.Add(name, val);
					}
					else if (mimeFld != null)
					{
						// Inherit value from previous line
						mimeFld.Value += "\r\n\t" + val;
					}
				}
			}
			// Parse mapi and content fields for easier access
			this.ReadFields();

			// The rest of the data contained in the string should be the rest of the body - pass into next process
			if (headerLength < buffer.Length)
			{
				byte[] bPart = new byte[buffer.Length - headerLength];
				Array.Copy(buffer, headerLength, bPart, 0, bPart.Length);
				this.ParseBodyEncoded(bPart);
			}
		}

		/// <summary>
		/// Checks to see if the collection has this fieldName and returns the value on the field.  This method is mostly for internal use, but some developers will find it useful.
		/// </summary>
		/// <param name="fieldName">Field name to retrieve the value of</param>
		/// <returns>The data contained in the inputted field.  Null if the field doesn't exist.</returns>
		protected string GetFieldValue(string fieldName)
		{
			if (this.fields.ContainsKey(fieldName))
			{
				return this.fields[fieldName].Value;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the value of a parameter for a given field.  For example, you could get the filename for a given field by: string filename = GetFieldParameterValue("Content-Type", "filename");
		/// </summary>
		/// <param name="fieldName">The field to search for parameters on</param>
		/// <param name="parameterName">The parameter to search for and return</param>
		/// <returns>Null if the field and/or parameter cannot be found, otherwise the value of the specified parameter</returns>
		protected string GetFieldParameterValue(string fieldName, string parameterName)
		{
			if (this.fields.ContainsKey(fieldName))
			{
				Field fld = this.fields[fieldName];
				if (fld.Parameters[parameterName] != null)
					return fld.Parameters[parameterName];
				else
					return null;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Sets the value of the inputted field.  If the field does not exist, a new field will be createed with the inputted value.
		/// </summary>
		/// <param name="fieldName">Field to set the value on</param>
		/// <param name="value">Value to set in the field</param>
		protected void SetFieldValue(string fieldName, string value)
		{
			if (this.fields.ContainsKey(fieldName))
			{
				this.fields[fieldName].Value = value;
			}
			else
			{
				// Create a new field out of name/value pair and add it to the field collection
				this.fields.Add(new Field(fieldName, value));
			}
			// Every header change runs ReadFields again, which may replace the body stream if
			// Content-Transfer-Encoding no longer matches.
			this.ReadFields();
		}

		/// <summary>
		/// Sets the value of a parameter on the inputted field.  If the field does not exist, an exception will be thrown.
		/// </summary>
		/// <param name="fieldName">Field to search and set the parameter value on</param>
		/// <param name="parameterName">The parameter to set the value on</param>
		/// <param name="value">The value to set for the inputted parameter</param>
		protected void SetFieldParameterValue(string fieldName, string parameterName, string value)
		{
			if (this.fields.ContainsKey(fieldName))
			{
				this.fields[fieldName].Parameters[parameterName] = value;
			}
			else
			{
				throw new ArgumentException("Could not find field specified '" + fieldName + "'. Parameter value not set.", "fieldName");
			}
		}
		
		/// <summary>
		/// Sets the value of the inputted field and the inputted parameter.  If the field does not exist, a new field will be created with the inputted field value.
		/// </summary>
		/// <param name="fieldName">Field to search and set the parameter value on</param>
		/// <param name="parameterName">The parameter to set the value on</param>
		/// <param name="fieldValue">The field value that should be set or created</param>
		/// <param name="value">The value to set for the inputted parameter</param>
		protected void SetFieldParameterValue(string fieldName, string parameterName, string fieldValue, string value)
		{
			if (this.fields.ContainsKey(fieldName))
			{
				this.fields[fieldName].Parameters[parameterName] = value;
				// Overwrites the header's main value as well, not only the parameter.
				this.fields[fieldName].Value = fieldValue;
			}
			else
			{
				this.fields.Add(new Field(fieldName, fieldValue));
				this.fields[fieldName].Parameters[parameterName] = value;
			}
		}

		/// <summary>
		/// Opens and returns the TNEF stream associated with the current Body Part.  
		/// </summary>
		/// <remarks>
		/// This property only applies if the body part contains a TNEF stream and the IsTNEFPart property is set to true on the object.
		/// </remarks>
		public TNEFMessage GetTNEFMessage()
		{
			if (this.isTNEFPart)
			{
				// The TNEF message is built once and cached; later calls return the same object
				// even if the body changes.
				if (tnefMsg == null)
				{
					if (this.body.Length > 0)
					{
						// Populate object with existing stream
						byte[] buffer = new byte[this.body.Length];
						this.body.Position = 0;
						this.body.Read(buffer, 0, buffer.Length);
						TNEFStream tnefStrm = new TNEFStream(buffer);
						tnefMsg = new TNEFMessage(tnefStrm);
					}
					else
					{
						string tnefKey;
						// Create new stream object
						this.tnefMsg = this.CreateTNEFMessage(out tnefKey);

						// Set correlation attribute in content properties
						this.Fields["X-MS-TNEF-Correlator"].Value = tnefKey;
					}
				}
				return this.tnefMsg;
			}
			return null;
		}

		/// <summary>
		/// Creates a default TNEF message object
		/// </summary>
		/// <param name="tnefCorrelationKey">The TNEF correlation key associated with the message</param>
		/// <returns>The newly created TNEF message with a few appropriate attributes defined</returns>
		protected TNEFMessage CreateTNEFMessage(out string tnefCorrelationKey)
		{
			TNEFMessage objTNEF = new TNEFMessage();
			TNEFAttribute attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpDword, AttributeID.attTnefVersion, TNEFConstants.TNEF_VERSION);
			objTNEF.AddAttribute(attr);
			
			byte[] bOemCp = Utils.GetBytesFromHex("E404000000000000", out int intTemp);
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpByte, AttributeID.attOemCodepage, bOemCp);
			objTNEF.AddAttribute(attr);
			
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpShort, AttributeID.attPriority, (int)TNEFMessagePriority.prioNorm);
			objTNEF.AddAttribute(attr);
			
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpDate, AttributeID.attDateSent, DateTime.MinValue);
			objTNEF.AddAttribute(attr);

			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpDate, AttributeID.attDateModified, DateTime.Now);
			objTNEF.AddAttribute(attr);
			
			byte[] b = System.Guid.NewGuid().ToByteArray();
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpString, AttributeID.attMessageID, b);
			objTNEF.AddAttribute(attr);
			
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpByte, AttributeID.attRecipTable, new MAPIProperties[0]);
			objTNEF.AddAttribute(attr);
			
			ArrayList props = new ArrayList();
			MAPIProperty prop;
			prop = new MAPIProperty(MAPIPropertyType.PT_BOOLEAN, MAPIPropertyID.PR_ALTERNATE_RECIPIENT_ALLOWED, true);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_MESSAGE_CLASS, "IPM.Note");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_INT, MAPIPropertyID.PR_PRIORITY, 0x00000000);    // 0=normal, -1=non urgent, 1=urgent
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_BOOLEAN, MAPIPropertyID.PR_RECIPIENT_REASSIGNMENT_PROHIBITED, false);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_INT, MAPIPropertyID.PR_ORIGINAL_SENSITIVITY, 0x00000000);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_INT, MAPIPropertyID.PR_SENSITIVITY, 0x00000000);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_SUBJECT, "");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_SYSTIME, MAPIPropertyID.PR_CLIENT_SUBMIT_TIME, DateTime.MinValue);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_SUBJECT_PREFIX, "");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_CONVERSATION_TOPIC, "");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_SENDER_NAME, "");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_UNICODE_STRING, MAPIPropertyID.PR_NORMALIZED_SUBJECT, "");
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_SYSTIME, MAPIPropertyID.PR_CREATION_TIME, DateTime.Now);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_SYSTIME, MAPIPropertyID.PR_LAST_MODIFICATION_TIME, DateTime.Now);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_SYSTIME, MAPIPropertyID.PR_LAST_MODIFICATION_TIME, DateTime.Now);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_BOOLEAN, MAPIPropertyID.PR_READ_RECEIPT_REQUESTED, false);
			props.Add(prop);
			prop = new MAPIProperty(MAPIPropertyType.PT_BOOLEAN, MAPIPropertyID.PR_ORIGINATOR_DELIVERY_REPORT_REQUESTED, false);
			props.Add(prop);
			byte[] bTNEFCorrelation = System.Guid.NewGuid().ToByteArray();
			// The correlation key is stored as hex text in both the MAPI property and the header,
			// so the two values match.
			tnefCorrelationKey = Utils.ToHexString(bTNEFCorrelation);

			prop = new MAPIProperty(MAPIPropertyType.PT_BINARY, MAPIPropertyID.PR_TNEF_CORRELATION_KEY, Encoding.Default.GetBytes(tnefCorrelationKey));
			props.Add(prop);
			attr = new TNEFAttribute(AttributeLevel.LVL_MESSAGE, AttributeType.atpByte, AttributeID.attMAPIProps, new MAPIProperties((MAPIProperty[])props.ToArray(typeof(MAPIProperty))));
			objTNEF.AddAttribute(attr);
			return objTNEF;
		}

		/// <summary>
		/// Saves the supplied TNEF message as the top level BodyPart to be encoded
		/// </summary>
		/// <param name="message">TNEF object to associate with the BodyPart.</param>
		public void SaveTNEFMessage(TNEFMessage message)
		{
			this.tnefMsg = message;
			// ContentType is set before the encoding, because the encoding setter builds the new
			// stream with the current content type; the body is written only after the stream has
			// been replaced.
			this.ContentType = "application/ms-tnef";
			this.ContentTransferEncoding = ContentTransferEncoding.Base64;
			byte[] buffer = message.GetMessageBytes();
			this.body.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// This method is mostly needed by the MimeMessage class.  The MimeMessage class should be used to add BodyParts.
		/// </summary>
		public int AddBodyPart(BodyPart part)
		{
			return this.BodyParts.Add(part);
		}
		
		/// <summary>
		/// Creates a copy of the body part by parsing the current message again.
		/// </summary>
		public BodyPart Copy()
		{
			// The copy is made by writing the part out and parsing it again, so each call creates
			// a new multipart boundary and builds new child objects.
			return new BodyPart(this.ToString().Trim());
		}

		public override string ToString()
		{
			// Check for tnef and save other attributes
			string strBoundry = null;
			if (this.isTNEFPart)
			{
				// TNEF parts are always written as Base64; only the stream's encoding is switched
				// here, its content stays as it is.
				if (this.ContentTransferEncoding != ContentTransferEncoding.Base64)
				{
					this.fields["Content-Transfer-Encoding"].Value = "base64";
					this.body.Encoding = ContentTransferEncoding.Base64;
				}

				// Get and save key attributes - could have been updated after the stream was created
				MAPIProperties objProps = (MAPIProperties)this.GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;
				byte[] key = (byte[])objProps.GetPropertyValue(MAPIPropertyID.PR_TNEF_CORRELATION_KEY);
				// TNEF data without a correlation key leaves the header as it is.
				if (key != null)
				{
					this.fields["X-MS-TNEF-Correlator"].Value = Utils.RemoveTerminatingNulls(Encoding.Default.GetString(key));
				}
			}
			else if (this.BodyParts.Count > 0 && this.IsContentType("multipart/*"))
			{
				// Add Boundry to MIME Headers
				strBoundry = "----=_NextPart_" + System.Guid.NewGuid().ToString().Replace("-", "").ToUpper();
				this.Fields["Content-Type"].Parameters["boundary"] = strBoundry;
			}

			// Create full string of all MIME Headers
			StringWriter wr = new StringWriter();
			// MIME lines end in CRLF whatever the platform's newline; the parser counts on it.
			wr.NewLine = "\r\n";
			for(int i = 0; i < this.fields.Count; i++)
			{
				Field f = this.fields[i];
				wr.WriteLine(f.Name + ": " + f.Value + ((f.Parameters.Count > 0) ? ";" : ""));
				for(int j = 0; j < f.Parameters.Count; j++)
				{
					// Each parameter goes on its own folded line with its value in quotes, and a
					// ';' follows every parameter but the last, which the parser reads back as
					// continuation lines.
					wr.WriteLine("\t" + f.Parameters.AllKeys[j] + "=\"" + f.Parameters[j] + "\"" + ((j < f.Parameters.Count - 1) ? ";" : ""));
				}
			}
			
			//End with new line, body, new line
			wr.WriteLine("");
			wr.WriteLine(this.body.GetEncodedBody());
			wr.WriteLine("");

			// Add child body parts
			if (strBoundry != null)
			{
				for(int i = 0; i < this.BodyParts.Count; i++)
				{
					BodyPart bp = this.BodyParts[i];
					bp.PartBoundry = strBoundry;
					wr.WriteLine("--" + bp.PartBoundry);
					wr.Write(bp.ToString());

					// End of the message
					if (i == BodyParts.Count - 1)
					{
						// The closing "--boundary--" line is written only after the last child, so
						// a multipart with no children gets no boundaries at all.
						wr.WriteLine("--" + bp.PartBoundry + "--");
					}
				}
			}
			return wr.ToString();
		}
	}
}
