namespace MAPI.NET.Mime 
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A MIME or TNEF message object.
	/// </summary>
	public class Message: BodyPart
	{
		#region Private Member Variables

		AddressList to = new AddressList();

		#endregion

		#region Public Properties

		/// <summary>Gets or sets the from address.</summary>
		/// <value>An <see cref="Address" /> representing the from address.</value>
		public Address From
		{
			// Each get builds a new Address from the header. Changes to the returned object do not
			// reach the header unless it is assigned back.
			get { return new Address(GetFieldValue("From")); }
			set { SetFieldValue("From", value.ToString()); }
		}

		/// <summary>Gets or sets the to addresses.</summary>
		/// <value>An <see cref="AddressList" /> representing the to addresses.</value>
		public AddressList To
		{
			// The stored list is returned, not one parsed from the header. Edits to it reach the
			// To header only through the setter or ToString.
			get { return to; }
			set
			{
				to = value; SetFieldValue("To", value.ToString());
			}
		}

		/// <summary>Gets or sets the subject.</summary>
		/// <value>A string value representing the subject.</value>
		public string Subject
		{
			get { return GetFieldValue("Subject"); }
			set 
			{ 
				// In TNEF form the subject is written to all three subject properties so they
				// agree, and the TNEF data is saved. The MIME header is set in both cases.
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					tnefMAPIProps.SetPropertyValue(MAPIPropertyID.PR_SUBJECT, value);

					tnefMAPIProps.SetPropertyValue(MAPIPropertyID.PR_NORMALIZED_SUBJECT, value);

					tnefMAPIProps.SetPropertyValue(MAPIPropertyID.PR_CONVERSATION_TOPIC, value);

					SaveTNEFMessage(tnefMsg);
				}

				SetFieldValue("Subject", value);
			}
		}

		/// <summary>Gets the <see cref="MessageType" />.</summary>
		public MessageType MessageType
		{
			get 
			{ 
				// For TNEF parts, compressed RTF takes precedence over HTML, and HTML over plain
				// text. For MIME, multipart is checked before text/html.
				if (this.IsTNEFPart) 
				{ 
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					object rtfData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_RTF_COMPRESSED);

					if (rtfData != null) 
					{
						return MessageType.RTF;
					}

					tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					object htmlData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_BODY_HTML);

					if (htmlData != null) 
					{
						return MessageType.HTML;
					}

					return MessageType.Text;
				}

				if (IsContentType("multipart/*")) 
				{
					return MessageType.Multipart;
				}

				if (IsContentType("text/html")) 
				{
					return MessageType.HTML;
				}

				return MessageType.Text;
			}
		}

		/// <summary>Gets or sets the HTML body.</summary>
		public string HTMLBody
		{
			get 
			{
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					object htmlData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_BODY_HTML);

					if (htmlData != null) 
					{
						// Encoding.Default is the machine's ANSI code page, so the decoded text
						// depends on where the code runs. The setters encode with the same page.
						return System.Text.Encoding.Default.GetString((byte[])htmlData);
					}
					
					return null;
				}

				if (IsContentType("multipart/*")) 
				{
					BodyPart current = this;

					// At each level all children are checked. The search then descends into the
					// first child only, so parts nested under later siblings are never searched.
					while (current.IsContentType("multipart/*") && current.BodyParts.Count > 0) 
					{
						foreach(BodyPart child in current.BodyParts) 
						{
							if (child.IsContentType("text/html") && !IsAttachment(child)) 
							{
								return child.Body.ReadTextToEnd();
							}
						}

						current = current.BodyParts[0];
					}

					return null;
				}

				if (IsContentType("text/html")) 
				{
					return Body.ReadTextToEnd();
				}

				return null;
			}
			set 
			{
				if (this.IsTNEFPart) 
				{
						MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

						object htmlData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_BODY_HTML);

						// An existing HTML property is overwritten. When none exists, it is added
						// and the RTF or plain body property is removed, so HTML becomes the body
						// the TNEF data carries.
						if (htmlData != null) 
						{
							tnefMAPIProps.SetPropertyValue(MAPIPropertyID.PR_BODY_HTML, System.Text.Encoding.Default.GetBytes(value));
						}
						else 
						{
							tnefMAPIProps.AddProperty(MAPIPropertyID.PR_BODY_HTML, MAPIPropertyType.PT_BINARY, System.Text.Encoding.Default.GetBytes(value));

							if (tnefMsg.IsRTF) 
							{
								tnefMAPIProps.RemoveProperty(MAPIPropertyID.PR_RTF_COMPRESSED);

							}
							else if (tnefMsg.IsText) 
							{
								tnefMAPIProps.RemoveProperty(MAPIPropertyID.PR_BODY);
							}
						}

						SaveTNEFMessage(tnefMsg);

						return;
				}

				// A plain text message is made multipart first, so it can carry the HTML part.
				if (IsContentType("text/plain")) 
				{
					ToMultipartMessage();
				}

				if (IsContentType("multipart/*")) 
				{
					bool replaced = false;

					BodyPart current = this;

					// Every text/html child at each visited level is overwritten, not only the
					// first one. replaced records whether any was found. Only the first child of
					// each level is descended into.
					while (current.IsContentType("multipart/*") && current.BodyParts.Count > 0) 
					{
						foreach (BodyPart child in current.BodyParts) 
						{
							if (child.IsContentType("text/html") && !IsAttachment(child)) 
							{
								replaced = true;
								// The transfer encoding is set ahead of the write on each matched
								// part.
								child.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
								child.Body.WriteText(value);
							}
						}

						current = current.BodyParts[0];
					}

					if (!replaced) 
					{
						current = this;

						// This descends through first children only. It stops at the first
						// multipart/related part or at a part with no children, and the new HTML
						// part is appended there.
						while(!current.IsContentType("multipart/related") && current.BodyParts.Count > 0) 
						{
								current = current.BodyParts[0];
						}

						BodyPart newPart = new BodyPart();
						newPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
						newPart.ContentType = "text/html";
						newPart.Charset = "US-ASCII";
						newPart.Body.WriteText(value);
						current.BodyParts.Add(newPart);
					}
				}
				else if (IsContentType("text/html")) 
				{
					ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
					body.WriteText(value);
				}
			}
		}

		/// <summary>Gets or sets the text body.</summary>
		public string TextBody
		{
			get 
			{
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					object bodyData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_BODY);

					if (bodyData == null) 
					{ 
						bodyData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_BODY_CRC); 
					}
					
					// PR_BODY holds a string; PR_BODY_CRC, an integer, gives no text.
					return bodyData as string;
				}

				if (IsContentType("multipart/*")) 
				{
					BodyPart current = this;

					while (current.IsContentType("multipart/*") && current.BodyParts.Count > 0) 
					{
						foreach(BodyPart child in current.BodyParts) 
						{
							if (child.IsContentType("text/plain") && !IsAttachment(child)) 
							{
								return child.Body.ReadTextToEnd();
							}
						}

						current = current.BodyParts[0];
					}

					return null;
				}

				if (IsContentType("text/plain")) 
				{
					return Body.ReadTextToEnd();
				}

				return null;
			}
			set 
			{
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					SetBodyProperty(tnefMAPIProps, MAPIPropertyID.PR_BODY, MAPIPropertyType.PT_STRING, System.Text.Encoding.Default.GetBytes(value));

					SaveTNEFMessage(tnefMsg);

					return;
				}

				if (IsContentType("multipart/*")) 
				{
					bool replaced = false;

					BodyPart current = this;

					while (current.IsContentType("multipart/*") && current.BodyParts.Count > 0) 
					{
						foreach (BodyPart child in current.BodyParts) 
						{
							if (child.IsContentType("text/plain") && !IsAttachment(child)) 
							{
								replaced = true;
								// Plain parts are written quoted-printable, as the text may hold
								// characters or lines that 7-bit does not allow.
								child.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
								child.Body.WriteText(value);
							}
						}

						current = current.BodyParts[0];
					}

					if (!replaced) 
					{
						current = this;

						// Same first-child descent as in the HTML setter. The new plain part is
						// appended at the first multipart/related part or at the first leaf.
						while(!current.IsContentType("multipart/related") && current.BodyParts.Count > 0) 
						{
							current = current.BodyParts[0];
						}

						BodyPart newPart = new BodyPart();
						newPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
						newPart.ContentType = "text/plain";
						newPart.Charset = "US-ASCII";
						newPart.Body.WriteText(value);
						current.BodyParts.Add(newPart);
					}
				}
				else if (IsContentType("text/plain")) 
				{
					ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;
					body.WriteText(value);
				}
			}
		}

		/// <summary>Gets or sets the RTF body.</summary>
		public string RTFBody
		{
			get 
			{
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					object rtfData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_RTF_COMPRESSED);

					if (rtfData != null) 
					{
						byte[] compressedData = (byte[])rtfData;

						byte[] uncompressedData = MAPI.NET.Utils.DecompressRTF(compressedData);

						return System.Text.Encoding.Default.GetString(uncompressedData);
					}
					
					return null;
				}

				if (IsContentType("multipart/*")) 
				{
					BodyPart current = this;

					while (current.IsContentType("multipart/*") && current.BodyParts.Count > 0) 
					{
						foreach(BodyPart child in current.BodyParts) 
						{
							// In MIME form, an RTF body is found only inside a TNEF child part.
							// Plain MIME text parts never produce an RTF body.
							if (child.IsTNEFPart) 
							{
								MAPIProperties tnefMAPIProps = (MAPIProperties)child.GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

								object rtfData = tnefMAPIProps.GetPropertyValue(MAPIPropertyID.PR_RTF_COMPRESSED);

								if (rtfData != null) 
								{
									byte[] compressedData = (byte[])rtfData;

									byte[] uncompressedData = MAPI.NET.Utils.DecompressRTF(compressedData);

									return System.Text.Encoding.Default.GetString(uncompressedData);
								}
							}
						}

						current = current.BodyParts[0];
					}

					return null;
				}

				return null;
			}
			set 
			{
				if (this.IsTNEFPart) 
				{
					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					byte[] uncompressedData = MAPI.NET.Utils.GetUncompressedRTFData(System.Text.Encoding.Default.GetBytes(value));

					SetBodyProperty(tnefMAPIProps, MAPIPropertyID.PR_RTF_COMPRESSED, MAPIPropertyType.PT_BINARY, uncompressedData);

					SaveTNEFMessage(tnefMsg);
				}
				else 
				{
					// A non-TNEF message is converted into a TNEF part carried as a base64
					// winmail.dat attachment. The content type is changed before GetTNEFMessage is
					// called.
					IsTNEFPart = true;

					ContentType = "application/ms-tnef"; 

					FileName = "winmail.dat";

					ContentTransferEncoding = ContentTransferEncoding.Base64; 

					MAPIProperties tnefMAPIProps = (MAPIProperties)GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;

					byte[] uncompressedData = MAPI.NET.Utils.GetUncompressedRTFData(System.Text.Encoding.Default.GetBytes(value));

					SetBodyProperty(tnefMAPIProps, MAPIPropertyID.PR_RTF_COMPRESSED, MAPIPropertyType.PT_BINARY, uncompressedData);

					SaveTNEFMessage(tnefMsg);
				}
			}
		}

		/// <summary>Sets a body property, adding it when the TNEF data has none yet.</summary>
		private static void SetBodyProperty(MAPIProperties tnefMAPIProps, MAPIPropertyID id, MAPIPropertyType type, byte[] data)
		{
			if (tnefMAPIProps.GetProperty(id) == null)
			{
				tnefMAPIProps.AddProperty(id, type, data);
			}
			else
			{
				tnefMAPIProps.SetPropertyValue(id, data);
			}
		}

		/// <summary>True for a part sent as an attachment (Content-Disposition: attachment), which is no body.</summary>
		private static bool IsAttachment(BodyPart part)
		{
			return part.Fields.ContainsKey("Content-Disposition") && string.Compare(part.Fields["Content-Disposition"].Value, "attachment", true) == 0;
		}

		#endregion

		#region Constructors

		/// <overloads>Initializes a new instance of the <see cref="Message" /> class.</overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="Message" /> class.
		/// </summary>
		public Message() : this(false) {}
	
		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="TNEFMessage">Indicates the parsed message is a TNEF message.</param>
		public Message(bool TNEFMessage) : base(TNEFMessage) 
		{
			// Parsed TNEF messages keep their content. Other new messages get an empty
			// multipart/mixed skeleton with text and HTML alternatives.
			if (!TNEFMessage) 
			{
				CreateMultipartMessage();
			}
		}

		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="messageData">A byte array of MIME or TNEF data to be parsed.</param>
		public Message(byte[] messageData) : base(messageData) {}
	
		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="messageData">A string of MIME of TNEF data to be parsed.</param>
		public Message(string messageData) : base(messageData) {}

		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="fields">The <see cref="Field" /> objects for the message.</param>
		/// <param name="encoding">The message <see cref="ContentTransferEncoding" />.</param>
		/// <param name="bodyData">A byte array of data used to populate the body of the message.</param>
		public Message(FieldCollection fields, ContentTransferEncoding encoding, byte[] bodyData) : base(fields, encoding, bodyData) {}

		/// <overloads>Initializes a new instance of the <see cref="Message" /> class.</overloads>
		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="fields">The <see cref="Field" /> objects for the message.</param>
		/// <param name="encoding">The message <see cref="ContentTransferEncoding" />.</param>
		/// <param name="body">A string of data used to populate the body of the message.</param>
		public Message(FieldCollection fields, ContentTransferEncoding encoding, string body) : base(fields, encoding, body) {}

		/// <overloads>Initializes a new instance of the <see cref="Message" /> class.</overloads>
		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="fields">The <see cref="Field" /> objects for the message.</param>
		/// <param name="parts">A MIME multi-part message's body <see cref="BodyPart" />.</param>
		/// <param name="encoding">The message <see cref="ContentTransferEncoding" />.</param>
		/// <param name="bodyData">A byte array of data used to populate the body of the message.</param>
		public Message(FieldCollection fields, BodyParts parts, ContentTransferEncoding encoding, byte[] bodyData) : base(fields, parts, encoding, bodyData) {}

		/// <overloads>Initializes a new instance of the <see cref="Message" /> class.</overloads>
		/// <summary>Initializes a new instance of the <see cref="Message" /> class.</summary>
		/// <param name="fields">The <see cref="Field" /> objects for the message.</param>
		/// <param name="parts">A MIME multi-part message's body <see cref="BodyPart" />.</param>
		/// <param name="encoding">The message <see cref="ContentTransferEncoding" />.</param>
		/// <param name="body">A string of data used to populate the body of the message.</param>
		public Message(FieldCollection fields, BodyParts parts, ContentTransferEncoding encoding, string body) : base(fields, parts, encoding, body) {}

		#endregion

		#region Public Methods

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <param name="username">A string value representing the user name for HTTP authentication.</param>
		/// <param name="password">A string value representing the password for HTTP authentication.</param>
		/// <param name="proxy">A <see cref="WebProxy" /> containing the information for an HTTP proxy.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id, string username, string password, System.Net.WebProxy proxy)
		{
			// TNEF messages keep related items as TNEF attachments, so the work is handed to the
			// TNEF message.
			if (!isTNEFPart) 
			{
				Uri uri = new Uri(url);

				Stream iStream = null;

				System.Net.HttpWebResponse httpWebResponse = null;

				if (!uri.IsFile) 
				{
					System.Net.WebRequest webRequest = System.Net.WebRequest.Create(url);

					webRequest.Proxy = proxy;

					if (username != null)
					{
						webRequest.Credentials = new System.Net.NetworkCredential(username, password);
					}

					httpWebResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();

					iStream = httpWebResponse.GetResponseStream();
				}
				else 
				{
					iStream = File.OpenRead(uri.LocalPath);
				}

				BodyPart newPart = new BodyPart();

				newPart.ContentTransferEncoding = ContentTransferEncoding.Base64;

				newPart.Fields["Content-Disposition"].Value = "inline";

				// Slashes in the id become '%' in the filename and name parameters. Content-ID
				// keeps the raw id in angle brackets so the HTML can reference it as-is.
				newPart.Fields["Content-Disposition"].Parameters["filename"] = id.Replace("/", "%");

				newPart.Fields["Content-ID"].Value = "<" + id + ">";

				string fileExtension = "";

				// The extension is taken from the last dot of the last URI segment, so
				// "photo.tar.gz" gives ".gz". A dot at index 0, as in ".profile", yields no
				// extension, and the part falls back to application/octet-stream.
				string fileName = uri.Segments[uri.Segments.Length - 1];

				if (fileName.IndexOf(".") > 0) 
				{
					fileExtension = fileName.Substring(fileName.LastIndexOf("."));
				}

				if (fileExtension.StartsWith("."))
				{
					newPart.Fields["Content-Type"].Value = MIMETypes.GetContentType(fileExtension);
				}
				else 
				{
					newPart.Fields["Content-Type"].Value = "application/octet-stream";
				}

				newPart.Fields["Content-Type"].Parameters["name"] = id.Replace("/", "%");

				try
				{
					// The data is copied in 256-byte chunks. Read returns 0 at end of stream, and that
					// ends the loop.
					byte[] buffer = new Byte[256];

					int read = iStream.Read(buffer, 0, 256);
					
					newPart.Body.Write(buffer, 0, read);

					while (read > 0) 
					{
						read = iStream.Read(buffer, 0, 256);
						
						newPart.Body.Write(buffer, 0, read);
					}
				}
				finally
				{
					// The HTTP response exists only for non-file URIs. It and the stream are closed
					// whether or not the copy completes.
					if (httpWebResponse != null) 
					{ 
						httpWebResponse.Close(); 
					}

					iStream.Close();
				}

				if (!IsContentType("multipart/*")) 
				{
					ToMultipartMessage();
				}

				BodyPart current = this;

				bool done = false;

				// At each level a multipart/related child is preferred. Without one, the walk
				// continues into the first child until a related part or a leaf is reached.
				while (!current.IsContentType("multipart/related") && current.BodyParts.Count > 0) 
				{
					done = false;

					foreach (BodyPart child in current.BodyParts) 
					{
						lock (child)
						{
							if (child.IsContentType("multipart/related")) 
							{
								current = child; done = true; break;
							}
						}
					}

					if (done) 
					{
						break;
					}

					current = current.BodyParts[0];
				}

				// No multipart/related part was found. The current content is wrapped into a new
				// child part, and this message becomes multipart/related. Its "type" parameter
				// holds the former content type.
				if (current == null || !current.IsContentType("multipart/related")) 
				{
					BodyPart relatedPart = new BodyPart();

					relatedPart.ContentType = ContentType;
					
					relatedPart.ContentTransferEncoding = ContentTransferEncoding;
					
					relatedPart.Body = new ContentStream(relatedPart.ContentTransferEncoding, relatedPart.ContentType);

					// Only a non-multipart body holds real content. A multipart body holds just
					// the preamble, which is not carried over.
					if (!IsContentType("multipart/*"))
					{
						byte[] data = this.Body.ToByteArray();

						relatedPart.Body.Write(data, 0, data.Length);
					}

					// Children are copied into the new part before BodyParts is cleared below.
					// Clearing first would leave nothing to copy.
					foreach (BodyPart child in BodyParts) 
					{ 
						relatedPart.BodyParts.Add(child.Copy()); 
					}

					this.ContentType = "multipart/related";

					this.Fields["Content-Type"].Parameters["type"] = relatedPart.ContentType;

					this.ContentTransferEncoding = ContentTransferEncoding.SevenBit;

					this.Body = new ContentStream();

					this.Body.WriteText("This is a multi-part message in MIME format.");

					BodyParts.Clear();

					BodyParts.Add(relatedPart);

					current = this;
				}

				lock (current)
				{
					current.AddBodyPart(newPart);
				}

				return newPart;
			}
			else 
			{
				TNEFMessage tnefMessage = GetTNEFMessage();

				object attachment = tnefMessage.AddRelatedAttachment(url, id, username, password, proxy);

				SaveTNEFMessage(tnefMessage);

				return attachment;
			}
		}

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <param name="username">A string value representing the user name for HTTP authentication.</param>
		/// <param name="password">A string value representing the password for HTTP authentication.</param>
		/// <param name="proxyServer">A string value representing the proxy server.</param>
		/// <param name="proxyPort">A string value representing the proxy port.</param>
		/// <param name="proxyUser">A string value representing the user name for HTTP proxy authentication.</param>
		/// <param name="proxyPassword">A string value representing the password for HTTP proxy authentication.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id, string username, string password, string proxyServer, int proxyPort, string proxyUser, string proxyPassword)
		{
			// Create a proxy object

			System.Net.WebProxy webProxy = System.Net.WebProxy.GetDefaultProxy();

			// A custom proxy is used only when the port is nonzero and the server is non-empty.
			// Otherwise the system default proxy stays. Credentials are attached only when a proxy
			// user is given, with domain ".".
			if (proxyPort != 0 && proxyServer != null && proxyServer != "") 
			{
				webProxy = new System.Net.WebProxy(proxyServer, proxyPort);

				if (proxyUser != null && proxyUser != "") 
				{
					webProxy.Credentials = new System.Net.NetworkCredential(proxyUser, proxyPassword, ".");
				}
			}

			return AddRelatedPartOrAttachment(url, id, username, password, webProxy);
		}

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <param name="proxy">A <see cref="WebProxy" /> containing the information for an HTTP proxy.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id, System.Net.WebProxy proxy)
		{
			// User name and password are passed as null here.
			return AddRelatedPartOrAttachment(url, id, null, null, proxy);
		}

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <param name="proxy">A string value representing the proxy server.</param>
		/// <param name="proxyPort">A string value representing the proxy port.</param>
		/// <param name="proxyUser">A string value representing the user name for HTTP proxy authentication.</param>
		/// <param name="proxyPassword">A string value representing the password for HTTP proxy authentication.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id, string proxy, int proxyPort, string proxyUser, string proxyPassword)
		{
			return AddRelatedPartOrAttachment(url, id, null, null, proxy, proxyPort, proxyUser, proxyPassword);
		}

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <param name="proxy">A string value representing the proxy server.</param>
		/// <param name="proxyPort">A string value representing the proxy port.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id, string proxy, int proxyPort)
		{
			return AddRelatedPartOrAttachment(url, id, null, null, proxy, proxyPort, null, null);
		}

		/// <overloads>Adds an embedded related item to a HTML e-mail message.</overloads>
		/// <summary>Adds an embedded related item to a HTML e-mail message.</summary>
		/// <param name="url">The embedded item to add.</param>
		/// <param name="id">An ID string used for referencing the embedded item.</param>
		/// <returns>An <see cref="Attachment" /> object or a <see cref="BodyPart" /> object representing the related item that was added.</returns>
		public Object AddRelatedPartOrAttachment(string url, string id)
		{
			return AddRelatedPartOrAttachment(url, id, null, null, null, 0, null, null);
		}

		/// <summary>Sends the message using the local Microsoft Simple Message Transport Protocol (SMTP) service.</summary>
		public void Send()
		{
			// Delivery goes through the local SMTP service's pickup handling.
			SendMessage.SendPickup(this);
		}

		#endregion

		#region Protected Methods

		/// <summary>Reads any MIME fields in the message.</summary>
		/// <exception cref="ParseException">Thrown if the data cannot be parsed.</exception>
		protected override void ReadFields()
		{
			base.ReadFields();

			// When the parsed header has no To field, the existing list is kept.
			string toString = GetFieldValue("To");
			if (toString != null) 
			{
				to = new AddressList(toString);
			}
		}

		/// <summary>
		/// Creates a new MIME message from a TNEF message.
		/// </summary>
		protected void CreateMultipartMessage()
		{
			// Modify this message to be a multipart message

			this.IsTNEFPart = false;

			// IsTNEFPart is cleared first, so the To and Subject setters here update only MIME
			// headers and never touch TNEF properties.
			To = new AddressList();

			Subject = "";

			Fields["Date"].Value = System.DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", System.Globalization.CultureInfo.InvariantCulture);

			Fields["MIME-Version"].Value = "1.0";

			ContentType = "multipart/mixed";

			ContentTransferEncoding = ContentTransferEncoding.SevenBit;

			// Add new alternative part

			BodyPart altPart = new BodyPart();
				
			// The structure is multipart/mixed containing multipart/alternative, which holds
			// text/plain followed by text/html. The body getters and setters walk exactly this
			// shape.
			altPart.ContentType = "multipart/alternative";
				
			altPart.ContentTransferEncoding = ContentTransferEncoding.SevenBit;
				
			// Add new text part

			BodyPart newTextPart = new BodyPart();
				
			newTextPart.ContentType = "text/plain";
				
			newTextPart.Charset = "US-ASCII";
				
			newTextPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;

			altPart.BodyParts.Add(newTextPart);	

			// Add new html part

			BodyPart newHTMLPart = new BodyPart();
				
			newHTMLPart.ContentType = "text/html";
				
			newHTMLPart.Charset = "US-ASCII";
				
			newHTMLPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;

			altPart.BodyParts.Add(newHTMLPart);	

			// Add the alternative part

			BodyParts.Add(altPart);

			// Create the multipart preamble

			Body.WriteText("This is a multi-part message in MIME format.");
		}

		/// <summary>
		/// Converts the message to a MIME multipart message.
		/// </summary>
		protected void ToMultipartMessage()
		{
			if (!IsContentType("multipart/*")) 
			{
				// Store the message's original body

				BodyPart originalBody = null;

				// Only bodies that are neither text/html nor text/plain are kept as a separate
				// part. The two text kinds are recovered through TextBody and HTMLBody below. The
				// copy is taken here, while ContentType still holds the old value.
				if (!IsContentType("text/html") && !IsContentType("text/plain")) 
				{
					originalBody = this.Copy();

					originalBody.Fields.Clear();

					originalBody.ContentType = ContentType;

					originalBody.ContentTransferEncoding = ContentTransferEncoding; 

					if (ContentClass != null && ContentClass != "") 
					{
						originalBody.ContentClass = ContentClass;
					}
				}

				// Convert the message to a multipart message so attachments can be added.
				
				string textMessage = this.TextBody;
				
				string htmlMessage = this.HTMLBody;
				
				// A text-only message gets an HTML version with line breaks turned into tags, so
				// "a\r\nb" becomes "a<BR/>b". An HTML-only message gets an empty text part. When
				// both are null, or both are present, both are set to empty.
				if (htmlMessage == null && textMessage != null) 
				{
					htmlMessage = textMessage.Replace("\r\n", "<BR/>");
				}
				else if (textMessage == null && htmlMessage != null) 
				{
					textMessage = "";
				}
				else 
				{
					textMessage = "";
					htmlMessage = "";
				}
				
				ContentType = "multipart/mixed";
				
				ContentTransferEncoding = ContentTransferEncoding.SevenBit;
				
				// Old children are dropped. The text content survives through the strings read
				// above, and any other kind survives through originalBody.
				this.BodyParts.Clear();

				// Create a new alternate part

				BodyPart alternate = new BodyPart();

				alternate.ContentType = "multipart/alternative";

				alternate.ContentTransferEncoding = ContentTransferEncoding.SevenBit;

				// Add new text body part

				BodyPart newTextPart = new BodyPart();
				
				newTextPart.ContentType = "text/plain";
				
				newTextPart.Charset = "US-ASCII";
				
				newTextPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;

				newTextPart.Body.WriteText(textMessage);

				alternate.BodyParts.Add(newTextPart);	

				// Add new html body part

				BodyPart newHTMLPart = new BodyPart();
				
				newHTMLPart.ContentType = "text/html";
				
				newHTMLPart.Charset = "US-ASCII";
				
				newHTMLPart.ContentTransferEncoding = ContentTransferEncoding.QuotedPrintable;

				newHTMLPart.Body.WriteText(htmlMessage);

				alternate.BodyParts.Add(newHTMLPart);	
				
				if (originalBody != null && originalBody.IsContentType("text/*")) 
				{
					alternate.BodyParts.Add(originalBody);
				}
				else if (originalBody != null && !originalBody.IsContentType("text/*")) 
				{
					this.BodyParts.Add(originalBody);
				}

				// Add the alternative part

				this.BodyParts.Add(alternate);
				
				// Create the multipart preamble

				Body = new ContentStream();
				
				Body.WriteText("This is a multi-part message in MIME format.");
			}
		}

		#endregion

		#region Public Overloaded Methods

		/// <summary>Returns a representation of this object as a string.</summary>
		/// <returns>A string value representing MIME message.</returns>
		public override string ToString()
		{
			// The To header is refreshed from the list, so edits made to the list after assignment
			// are written out.
			if (to != null) 
			{ 
				fields["To"].Value = to.ToString(); 
			}

			fields["X-MimeOLE"].Value = "Produced by MAPI.NET (visit www.vendor.example)";

			return base.ToString();
		}

		#endregion
	}
}
