/*
 * Exercises the MAPI.NET mail library end to end: MIME parsing and rewriting, header fields,
 * content encodings, TNEF and MAPI property blocks, compressed RTF, calendar XML, RTF and HTML
 * conversion, addresses and mail server matching. Most tests build a Message from a file in the
 * data folder or from an inline string, change it, write it with ToString and parse the result
 * again, so each assertion shows that a change survives a full write and read. Data and Load are
 * internal so that SensyCheckTests can load the same sample file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using MAPI.NET;
using MAPI.NET.Mime;
using MAPI.NET.Mime.ContentEncodings;
using MAPI.NET.RTF;
using Xunit;

namespace DraviVex.Tests
{
	public class MapiNetTests
	{
		/// <summary>
		/// Resolves a name against the data folder beside the test assembly, so the tests do not
		/// depend on the working directory.
		/// </summary>
		internal static string Data(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
		}

		/// <summary>
		/// Parses the raw bytes, so the Message sees the exact line breaks and encodings stored on
		/// disk; the LF-only check compares this with a copy built from a string.
		/// </summary>
		internal static Message Load(string name)
		{
			return new Message(File.ReadAllBytes(Data(name)));
		}

		// The [MS-OXRTFCP] example: "{\rtf1\ansi\ansicpg1252\pard hello world}\r\n" compressed.
		const string SpecRtf = "2d0000002b0000004c5a4675f1c5c7a703000a007263706731323542320af32068656c090020627705b06c647d0a800fa0";

		// A "Last, First" recipient, a text/html body and a text and an HTML attachment.
		internal const string AttachmentMail = "From: ann@example.com\r\nTo: \"Baker, Bob\" <bob@bakery.example>, carl@coffee.example\r\nSubject: Notes\r\n" +
			"Content-Type: multipart/mixed; boundary=\"m\"\r\n\r\n--m\r\nContent-Type: multipart/alternative; boundary=\"a\"\r\n\r\n" +
			"--a\r\nContent-Type: text/plain\r\n\r\nBody text\r\n--a\r\nContent-Type: text/html\r\n\r\n<p>Body html</p>\r\n--a--\r\n" +
			"--m\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"notes.txt\"\r\n\r\nNotes text\r\n" +
			"--m\r\nContent-Type: text/html\r\nContent-Disposition: attachment; filename=\"notes.html\"\r\n\r\n<p>Notes html</p>\r\n--m--\r\n";

		/// <summary>
		/// A single-part text/plain mail with no HTML and no attachments; several tests start from
		/// it to check how the library adds parts to a message that has none.
		/// </summary>
		const string PlainMail = "From: ann@example.com\r\nTo: bob@example.org\r\nSubject: Plain\r\nContent-Type: text/plain\r\n\r\nJust text.\r\n";

		/// <summary>
		/// Returns the trimmed text of the first top-level part whose FileName matches, or null.
		/// Nested parts are not searched, which is enough because the attachments in AttachmentMail
		/// sit directly under multipart/mixed.
		/// </summary>
		internal static string Attachment(Message msg, string fileName)
		{
			foreach (BodyPart part in msg.BodyParts)
			{
				if (part.FileName == fileName)
				{
					return part.Body.ReadTextToEnd().Trim();
				}
			}
			return null;
		}

		[Fact]
		public void ParsesMimeMessage()
		{
			Message msg = Load("sample.eml");
			Assert.Equal("Quarterly figures", msg.Subject);
			Assert.Equal("ann@example.com", msg.From.FullAddress);
			Assert.Equal("Ann Example", msg.From.DisplayName);
			Assert.Equal(2, msg.To.Count);
			Assert.Equal("carol@example.net", msg.To[1].FullAddress);
			Assert.Equal(MessageType.Multipart, msg.MessageType);
			Assert.Equal(2, msg.BodyParts.Count);
			// The first top-level part is itself multipart and holds two parts, so TextBody and
			// HTMLBody below have to be found one level down.
			Assert.Equal(2, msg.BodyParts[0].BodyParts.Count);
			// quoted-printable: =3D and the soft line break
			Assert.Equal("Hello Bob, the total is = 42 and this line is long enough that it was wrapped by a soft break.", msg.TextBody.Trim());
			// base64
			Assert.Contains("Hello <b>Bob</b>", msg.HTMLBody);

			// The same mail with bare LF line breaks.
			Message lf = new Message(File.ReadAllText(Data("sample.eml")).Replace("\r\n", "\n"));
			Assert.Equal("Quarterly figures", lf.Subject);
			// The string constructor is used for this copy, so both constructors are covered; the
			// decoded bodies must match exactly, not just after trimming.
			Assert.Equal(msg.TextBody, lf.TextBody);
			Assert.Equal(msg.HTMLBody, lf.HTMLBody);
		}

		[Fact]
		public void ChangedMessageIsWrittenAndReadBack()
		{
			Message msg = Load("sample.eml");
			msg.Subject = "Changed subject";
			// Assigning a new AddressList replaces both original recipients, so only the one
			// address is expected back.
			msg.To = new AddressList("dave@example.com");
			msg.TextBody = "New text";
			// The 120-character run makes the HTML line longer than an encoded mail line may be,
			// so the writer has to wrap it and the reader has to join it again for the exact
			// comparison below.
			msg.HTMLBody = "<p>New <i>html</i> with a long line " + new string('x', 120) + "</p>";

			// ToString writes the whole message as MIME text; parsing that text again is how every
			// round-trip test checks what was written.
			Message again = new Message(msg.ToString());
			Assert.Equal("Changed subject", again.Subject);
			Assert.Equal("dave@example.com", again.To[0].FullAddress);
			Assert.Equal("New text", again.TextBody.Trim());
			Assert.Equal(msg.HTMLBody, again.HTMLBody.Trim());
		}

		[Fact]
		public void NewMessageHasTextAndHtmlAlternatives()
		{
			// A message built from nothing must still carry both bodies and a Date header once it
			// is written.
			Message msg = new Message();
			msg.Subject = "Hi";
			msg.TextBody = "text";
			msg.HTMLBody = "<b>html</b>";
			Message again = new Message(msg.ToString());
			Assert.Equal("text", again.TextBody.Trim());
			Assert.Equal("<b>html</b>", again.HTMLBody.Trim());
			// An RFC 2822 date and time.
			Assert.Matches(@"^[A-Z][a-z]{2}, \d{2} [A-Z][a-z]{2} \d{4} \d{2}:\d{2}:\d{2} [+-]\d{4}$", again.Fields["Date"].Value);
		}

		[Fact]
		public void HeaderFieldsAreRemovedAndWritten()
		{
			Message msg = new Message(PlainMail);
			// Remove is given a From field whose value differs from the message's; the check that
			// follows only requires that To is untouched. To is then removed through the instance
			// the collection itself returns.
			msg.Fields.Remove(new Field("From", "someone@example.com"));
			Assert.Equal("bob@example.org", msg.Fields["To"].Value);
			msg.Fields.Remove(msg.Fields["To"]);
			Assert.False(msg.Fields.ContainsKey("To"));
			Assert.Equal("Plain", msg.Fields["Subject"].Value);

			Field type = new Field("Content-Type", "text/plain");
			type.Parameters["charset"] = "us-ascii";
			type.Parameters["format"] = "flowed";
			// Each parameter goes on its own folded line, a semicolon, CRLF and tab apart, in the
			// order the parameters were added.
			Assert.Equal("Content-Type: text/plain;\r\n\tcharset=us-ascii;\r\n\tformat=flowed", type.ToString());
		}

		[Fact]
		public void ContentStreamDecodesFromAnOffsetAndReadsEightBitText()
		{
			ContentStream stream = new ContentStream(ContentTransferEncoding.Base64, "text/plain");
			byte[] encoded = Encoding.ASCII.GetBytes("xxYWJj");
			// Offset 2 and count 4 skip the two filler characters, so only the four base64
			// characters are decoded, giving three bytes.
			stream.WriteEncoded(encoded, 2, 4);
			Assert.Equal("abc", Encoding.ASCII.GetString(stream.ToByteArray()));

			// With 8bit transfer encoding and no charset, the non-ASCII character must come
			// through the string constructor unchanged.
			Message msg = new Message("Content-Type: text/plain\r\nContent-Transfer-Encoding: 8bit\r\n\r\nCaf\u00e9\r\n");
			Assert.Equal("Caf\u00e9", msg.Body.ToString().Trim());
		}

		[Fact]
		public void AttachmentsAreNotTakenForTheBody()
		{
			// The attachments are text/plain and text/html too, so the body lookup has to tell
			// them apart from the real bodies by their attachment disposition.
			Message msg = new Message(AttachmentMail);
			Assert.Equal("Body text", msg.TextBody.Trim());
			Assert.Equal("<p>Body html</p>", msg.HTMLBody.Trim());
			// Replacing the bodies must rewrite the parts inside multipart/alternative and leave
			// both attachments with their content.
			msg.TextBody = "New text";
			msg.HTMLBody = "<p>New html</p>";

			Message again = new Message(msg.ToString());
			Assert.Equal("New text", again.TextBody.Trim());
			Assert.Equal("<p>New html</p>", again.HTMLBody.Trim());
			Assert.Equal("Notes text", Attachment(again, "notes.txt"));
			Assert.Equal("<p>Notes html</p>", Attachment(again, "notes.html"));
		}

		[Fact]
		public void HtmlBodyOnPlainTextMessageIsKept()
		{
			Message msg = new Message(PlainMail);
			// Setting an HTML body on a single-part message has to add a part for it while the
			// existing text body stays.
			msg.HTMLBody = "<p>Branded</p>";
			Message again = new Message(msg.ToString());
			Assert.Equal("<p>Branded</p>", again.HTMLBody.Trim());
			Assert.Equal("Just text.", again.TextBody.Trim());
		}

		[Fact]
		public void RelatedPartFromFileIsEmbedded()
		{
			Message msg = Load("sample.eml");
			// The file URI is read into a new part; the second argument becomes its Content-ID,
			// which FindByContentId below looks for wrapped in angle brackets.
			BodyPart part = (BodyPart)msg.AddRelatedPartOrAttachment(new Uri(Data("logo.gif")).AbsoluteUri, "logo1");
			Assert.Equal("image/gif", part.ContentType);

			Message again = new Message(msg.ToString());
			// Adding a related part makes the root multipart/related, and the HTML body must still
			// be found through the new nesting.
			Assert.Equal("multipart/related", again.ContentType);
			BodyPart related = FindByContentId(again, "<logo1>");
			Assert.NotNull(related);
			Assert.Equal(File.ReadAllBytes(Data("logo.gif")), related.Body.ToByteArray());
			Assert.Contains("Hello <b>Bob</b>", again.HTMLBody);
		}

		[Fact]
		public void RelatedPartFromHttpSendsTheCredentials()
		{
			// A random port from 19500 to 19899 lowers the chance of clashing with a port another
			// run still holds.
			int port = 19500 + new Random().Next(400);
			HttpListener server = new HttpListener();
			server.Prefixes.Add("http://127.0.0.1:" + port + "/");
			// Basic authentication makes the listener demand credentials before the request
			// reaches the handler.
			server.AuthenticationSchemes = AuthenticationSchemes.Basic;
			server.Start();
			try
			{
				// Only one request is taken; it answers 200 for the expected password and 403
				// otherwise, writing the same three bytes in both cases.
				server.BeginGetContext(result =>
				{
					HttpListenerContext context = server.EndGetContext(result);
					bool allowed = ((HttpListenerBasicIdentity)context.User.Identity).Password == "pw";
					context.Response.StatusCode = allowed ? 200 : 403;
					context.Response.OutputStream.Write(new byte[] { 71, 73, 70 }, 0, 3);
					context.Response.Close();
				}, null);
				Message msg = new Message(PlainMail);
				// This overload takes the user name and password after the Content-ID; the
				// remaining arguments are passed as null or zero.
				BodyPart part = (BodyPart)msg.AddRelatedPartOrAttachment("http://127.0.0.1:" + port + "/logo.gif", "logo1", "user", "pw", null, 0, null, null);
				Assert.Equal(new byte[] { 71, 73, 70 }, part.Body.ToByteArray());
			}
			finally
			{
				// Closing in finally releases the port even when an assertion fails.
				server.Close();
			}
		}

		/// <summary>
		/// Depth-first search that checks a part's own Content-ID before its children and returns
		/// the first match, or null. The comparison is exact, so the id must include the angle
		/// brackets.
		/// </summary>
		static BodyPart FindByContentId(BodyPart part, string id)
		{
			if (part.Fields.ContainsKey("Content-ID") && part.Fields["Content-ID"].Value == id)
			{
				return part;
			}
			foreach (BodyPart child in part.BodyParts)
			{
				BodyPart found = FindByContentId(child, id);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		[Fact]
		public void ReadsTnefMessage()
		{
			Message msg = Load("tnef.eml");
			// The content of tnef.eml sits in a TNEF part, so the bodies below come from MAPI
			// properties rather than MIME parts; it has RTF and plain text but no HTML.
			Assert.True(msg.IsTNEFPart);
			Assert.Equal(MessageType.RTF, msg.MessageType);
			Assert.Equal("{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n", msg.RTFBody);
			Assert.Equal("Hello world, plain text.", msg.TextBody);
			Assert.Null(msg.HTMLBody);

			TNEFMessage tnef = msg.GetTNEFMessage();
			// attMAPIProps holds the message-level property set; the property read as 0x8001 has a
			// name and two string values, and both must survive parsing.
			MAPIProperties props = (MAPIProperties)tnef.GetAttribute(AttributeID.attMAPIProps).Value;
			Assert.Equal("Quarterly report", props.GetPropertyValue(MAPIPropertyID.PR_SUBJECT));
			Assert.Equal(true, props.GetPropertyValue(MAPIPropertyID.PR_ALTERNATE_RECIPIENT_ALLOWED));
			MAPIProperty named = props.GetProperty((MAPIPropertyID)0x8001);
			Assert.Equal("Category", named.Name.Name);
			Assert.Equal(new[] { "Keywords-test", "Second" }, Array.ConvertAll(named.Values, v => (string)v.Value));

			Assert.Single(tnef.Attachments);
			Stream raw = ((TNEFAttachment)tnef.Attachments[0]).RawData;
			Assert.Equal("Figures for the quarter.\r\n", new StreamReader(raw).ReadToEnd());
		}

		[Fact]
		public void TnefChangesAreWrittenAndReadBack()
		{
			Message msg = Load("tnef.eml");
			msg.Subject = "Branded report";
			// Setting an HTML body on a TNEF message makes HTML the message type and removes the
			// RTF body, as the checks after the round trip show.
			msg.HTMLBody = "<p>branded</p>";
			msg.TextBody = "branded text";

			Message again = new Message(msg.ToString());
			Assert.True(again.IsTNEFPart);
			Assert.Equal("Branded report", again.Subject);
			Assert.Equal(MessageType.HTML, again.MessageType);
			Assert.Equal("<p>branded</p>", again.HTMLBody);
			Assert.Equal("branded text", again.TextBody);
			Assert.Null(again.RTFBody);
			MAPIProperties props = (MAPIProperties)again.GetTNEFMessage().GetAttribute(AttributeID.attMAPIProps).Value;
			// The subject set through Message is expected in the normalized-subject property of
			// the TNEF data, and the named property and the single attachment must be carried
			// over.
			Assert.Equal("Branded report", props.GetPropertyValue(MAPIPropertyID.PR_NORMALIZED_SUBJECT));
			MAPIProperty named = props.GetProperty((MAPIPropertyID)0x8001);
			Assert.Equal("Category", named.Name.Name);
			Assert.Equal(new[] { "Keywords-test", "Second" }, Array.ConvertAll(named.Values, v => (string)v.Value));
			Assert.Single(again.GetTNEFMessage().Attachments);

			// TNEF data without a correlation key is written too.
			props.RemoveProperty(MAPIPropertyID.PR_TNEF_CORRELATION_KEY);
			// The result is parsed once more and must keep the changed subject.
			Assert.Equal("Branded report", new Message(again.ToString()).Subject);
		}

		[Fact]
		public void TnefPropertyBlockWithClsidAndNullValues()
		{
			// Three properties: a 16-byte CLSID, a LONG of 7, and a NULL.
			byte[] block = new byte[4 + 4 + 16 + 4 + 4 + 4];
			// A 4-byte count of 3, then for each property a 2-byte value followed by the 2-byte ID
			// that the assertions read back, then its value bytes: 16 for the first, 4 for the
			// second and none for the last, which totals 36.
			BitConverter.GetBytes(3).CopyTo(block, 0);
			BitConverter.GetBytes((ushort)0x48).CopyTo(block, 4);
			BitConverter.GetBytes((ushort)0x6000).CopyTo(block, 6);
			Guid.NewGuid().ToByteArray().CopyTo(block, 8);
			BitConverter.GetBytes((ushort)0x03).CopyTo(block, 24);
			BitConverter.GetBytes((ushort)0x6001).CopyTo(block, 26);
			BitConverter.GetBytes(7).CopyTo(block, 28);
			BitConverter.GetBytes((ushort)0x01).CopyTo(block, 32);
			BitConverter.GetBytes((ushort)0x6002).CopyTo(block, 34);
			MAPIProperties props = new MAPIProperties(block, 0);
			// RawLength must equal the whole block, so the reader has to consume the last entry,
			// which has no value bytes, and stop at its end.
			Assert.Equal(block.Length, props.RawLength);
			Assert.Equal(16, ((byte[])props.GetPropertyValue((MAPIPropertyID)0x6000)).Length);
			Assert.Equal(7, props.GetPropertyValue((MAPIPropertyID)0x6001));
			// A property read with no value can be given one afterwards.
			props.SetPropertyValue((MAPIPropertyID)0x6002, "set");
			Assert.Equal("set", props.GetPropertyValue((MAPIPropertyID)0x6002));
		}

		[Fact]
		public void RtfBodyTurnsPlainMessageIntoTnef()
		{
			Message msg = new Message(PlainMail);
			// Setting RTF on a plain MIME message makes the written message a TNEF part named
			// winmail.dat with RTF as its type.
			msg.RTFBody = "{\\rtf1 Rich}";

			Message again = new Message(msg.ToString());
			Assert.True(again.IsTNEFPart);
			Assert.Equal("winmail.dat", again.FileName);
			Assert.Equal(MessageType.RTF, again.MessageType);
			Assert.Equal("{\\rtf1 Rich}", again.RTFBody);

			// The TNEF data has no plain body yet: setting one adds it.
			again.TextBody = "Plain again";
			Assert.Equal("Plain again", new Message(again.ToString()).TextBody);
		}

		[Fact]
		public void RelatedFileBecomesTnefAttachment()
		{
			Message msg = Load("tnef.eml");
			// On a TNEF message the file is not added as a MIME part but as a second TNEF
			// attachment, whose attachment properties hold the Content-ID without angle brackets
			// and the MIME type.
			msg.AddRelatedPartOrAttachment(new Uri(Data("logo.gif")).AbsoluteUri, "logo1");

			TNEFMessage tnef = new Message(msg.ToString()).GetTNEFMessage();
			Assert.Equal(2, tnef.Attachments.Count);
			TNEFAttachment added = (TNEFAttachment)tnef.Attachments[1];
			MAPIProperties props = (MAPIProperties)added.GetAttribute(AttributeID.attAttachment).Value;
			Assert.Equal("logo1", props.GetPropertyValue(MAPIPropertyID.PR_ATTACH_CONTENT_ID));
			Assert.Equal("image/gif", props.GetPropertyValue(MAPIPropertyID.PR_ATTACH_MIME_TAG));
			// RawData is copied into a MemoryStream so that its bytes can be compared with the
			// file.
			MemoryStream copy = new MemoryStream();
			added.RawData.CopyTo(copy);
			Assert.Equal(File.ReadAllBytes(Data("logo.gif")), copy.ToArray());
		}

		[Fact]
		public void DecompressesSpecExampleAndRejectsBadCrc()
		{
			// GetBytesFromHex turns the hex text into bytes; its out value is not checked.
			byte[] data = Utils.GetBytesFromHex(SpecRtf, out int discarded);
			Assert.Equal("{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n", Encoding.ASCII.GetString(Utils.DecompressRTF(data)));
			// Flipping the low bit of a single byte must make DecompressRTF throw IOException
			// rather than return altered text.
			data[20] ^= 1;
			Assert.Throws<IOException>(() => Utils.DecompressRTF(data));
		}

		[Fact]
		public void CalendarTextToXmlAndBack()
		{
			Message msg = Load("sample.eml");
			// GetCalendarXml turns the message's calendar text into XML with a vevent element
			// whose attributes are the event's properties.
			XmlDocument xml = CalendarUtil.GetCalendarXml(msg);
			XmlElement ev = (XmlElement)xml.DocumentElement.SelectSingleNode("vevent");
			Assert.Equal("Quarterly review", ev.GetAttribute("SUMMARY"));
			Assert.Equal("20120514T093000", ev.GetAttribute("DTSTART"));
			// The 80-character run makes the LOCATION line long enough to be folded when it is
			// written, and the comma has to stay part of the value.
			ev.SetAttribute("LOCATION", "Room 7, " + new string('x', 80));

			CalendarUtil.SetCalendarTextFromXml(msg, xml);
			XmlDocument again = CalendarUtil.GetCalendarXml(new Message(msg.ToString()));
			XmlElement ev2 = (XmlElement)again.DocumentElement.SelectSingleNode("vevent");
			Assert.Equal("Room 7, " + new string('x', 80), ev2.GetAttribute("LOCATION"));
			// DTSTART keeps its parameter in a child element of the same name, so the time zone
			// parameter must survive the round trip too.
			Assert.Equal("TZID=Europe/Berlin", ev2.SelectSingleNode("DTSTART").InnerText);
		}

		[Fact]
		public void CalendarParametersAndRepeatedLinesComeBack()
		{
			string vevent = "DTSTART;TZID=Europe/Paris:20120514T093000\nORGANIZER;CN=Ann:mailto:ann@example.com\n" +
				"ATTENDEE;CN=Bob:mailto:bob@example.org\nATTENDEE;CN=Carl:mailto:carl@example.net\n";
			Message msg = new Message("Content-Type: text/calendar\r\n\r\nBEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\n" + vevent.Replace("\n", "\r\n") + "END:VEVENT\r\nEND:VCALENDAR\r\n");
			// GetCalendarTextFromXml writes the XML back as text; CR is dropped before comparing,
			// and each parameter and each repeated ATTENDEE line must come back in order.
			string text = CalendarUtil.GetCalendarTextFromXml(CalendarUtil.GetCalendarXml(msg));
			Assert.Contains("BEGIN:VEVENT\n" + vevent + "END:VEVENT", text.Replace("\r", ""));

			// A line without a colon carries on into the next folded line only.
			Message folded = new Message("Content-Type: text/calendar\r\n\r\nBEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nDESCRIPTION:a\r\nb\r\n c\r\n d\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
			// Joining a, the colon-less b and the continuation lines c and d, with their leading
			// spaces dropped, gives abcd.
			Assert.Equal("abcd", ((XmlElement)CalendarUtil.GetCalendarXml(folded).DocumentElement.SelectSingleNode("vevent")).GetAttribute("DESCRIPTION"));
		}

		[Fact]
		public void ConvertsRtfToHtmlAndHtmlToRtf()
		{
			Assert.Contains("hello world", new RTFFromToHTML("{\\rtf1\\ansi\\pard hello world}").HTML);

			// A null RTF source is accepted when the converter is used in the HTML to RTF
			// direction.
			RTFFromToHTML conv = new RTFFromToHTML(null);
			conv.HTML = "<html><head><title>T</title></head><body><p>A <b>bold</b> {x}</p>caf&eacute;<br>end</body></html>";
			string rtf = conv.RTF;
			Assert.StartsWith("{\\rtf1", rtf);
			// Bold becomes a group, braces are escaped, the paragraph end becomes \par, br becomes
			// \line, and the é entity becomes the Unicode control for 233 with ? as the fallback
			// character.
			Assert.Contains("A {\\b bold} \\{x\\}\\par caf\\u233?\\line end", rtf);
			// The text of the head's title must not be written into the RTF.
			Assert.DoesNotContain("T", rtf.Replace("\\tab", ""));
			// Converting the produced RTF back gives strong for bold, so that side is checked by
			// that tag rather than the original b.
			Assert.Contains("<strong>bold</strong>", new RTFFromToHTML(rtf).HTML);
		}

		[Fact]
		public void AddressForms()
		{
			// The quoted display name, the address type before the colon and the domain are split
			// out, and ToString rebuilds the same form.
			Address a = new Address("\"Ann Example\" <SMTP:ann@example.com>");
			Assert.Equal("Ann Example", a.DisplayName);
			Assert.Equal("SMTP", a.Type);
			Assert.Equal("example.com", a.Domain);
			Assert.Equal("\"Ann Example\" <SMTP:ann@example.com>", a.ToString());

			Address plain = new Address("bob@example.org");
			Assert.Equal("bob", plain.Username);
			// Without a display name, ToString still writes the address in angle brackets.
			Assert.Equal("<bob@example.org>", plain.ToString());

			// A quoted name with no address gives an empty FullAddress rather than taking the
			// name.
			Assert.Equal("", new Address("\"Only a name\"").FullAddress);

			// The trailing comma adds no empty entry; the list's ToString joins entries with a
			// comma, CRLF and tab.
			AddressList list = new AddressList("a@x.com, \"B\" <b@y.com>,");
			Assert.Equal(2, list.Count);
			Assert.Equal("<a@x.com>,\r\n\t\"B\" <b@y.com>", list.ToString());

			// A comma inside quotes does not split the entry, so two addresses result.
			AddressList names = new AddressList("\"Baker, Bob\" <bob@bakery.example>, carl@coffee.example");
			Assert.Equal(2, names.Count);
			Assert.Equal("Baker, Bob", names[0].DisplayName);
		}

		[Fact]
		public void QuotedPrintableAndBase64LineRules()
		{
			// A 70-character run followed by an equals sign, a space and a tab, then a
			// 100-character run, a CRLF and non-ASCII characters exercise escaping, trailing
			// whitespace, soft breaks and hard breaks together.
			string text = new string('a', 70) + "= \t" + new string('b', 100) + "\r\nnext line \u20ac \u201cquoted\u201d";
			string qp = new QuotedPrintable("text/plain").GetEncodedBody(Encoding.Default.GetBytes(text));
			foreach (string line in qp.Split(new[] { "\r\n" }, StringSplitOptions.None))
			{
				// No encoded line may exceed 76 characters; the line is passed as the assertion
				// message so a failure shows it.
				Assert.True(line.Length <= 76, line);
			}
			// Decoding with the same Encoding.Default must give the exact original text back.
			Assert.Equal(text, Encoding.Default.GetString(new QuotedPrintable("text/plain").Decode(Encoding.ASCII.GetBytes(qp))));
			// A body made only of an empty line decodes to an empty string.
			Assert.Equal("", new Message("Content-Type: text/plain\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n\r\n").TextBody);
			// Data that ends in an escaped line break before a soft break keeps it.
			Assert.Equal("ab\r\n", Encoding.ASCII.GetString(new QuotedPrintable("text/plain").Decode(Encoding.ASCII.GetBytes("ab=0D=0A=\r\n"))));
			// =3D decodes to a literal equals sign that must not join the following hard break,
			// while the = after two is a soft break and the next line's leading space stays: one=,
			// CRLF, two three.
			Assert.Equal("one=\r\ntwo three", new QuotedPrintable("text/plain").Decode("one=3D\r\ntwo=\r\n three"));

			byte[] bin = new byte[200];
			// A fixed seed gives the same 200 bytes on every run.
			new Random(1).NextBytes(bin);
			string b64 = new Base64("image/gif").GetEncodedBody(bin);
			// Base64 lines also stay within 76 characters, and decoding returns the same bytes.
			Assert.All(b64.Split(new[] { "\r\n" }, StringSplitOptions.None), l => Assert.True(l.Length <= 76));
			Assert.Equal(bin, new Base64("image/gif").Decode(Encoding.ASCII.GetBytes(b64)));
		}

		[Fact]
		public void ContentTypePatterns()
		{
			// Matching ignores case and parameters, and * stands for any type or subtype.
			Assert.True(Utils.IsContentType("Multipart/Signed; protocol=\"x\"", "*/signed"));
			Assert.True(Utils.IsContentType("text/html; charset=utf-8", "text/*"));
			Assert.False(Utils.IsContentType("text/html", "multipart/*"));
			Assert.Equal("image/png", MIMETypes.GetContentType(".png"));
			// An unknown extension falls back to application/octet-stream.
			Assert.Equal("application/octet-stream", MIMETypes.GetContentType(".nothing"));
		}

		[Fact]
		public void DebugLoggerAppendsLines()
		{
			string file = Path.GetTempFileName();
			DebugLogger logger = new DebugLogger(file);
			logger.LogToFile("first");
			logger.LogToFile("second");
			// The static event-log call sits between the writes and the count; the file must still
			// hold exactly two lines.
			DebugLogger.LogErrorToEventLog("logged", new Exception("boom"));
			string[] lines = File.ReadAllLines(file);
			Assert.Equal(2, lines.Length);
			// Each line ends with " - " and the message, after a prefix the test does not check.
			Assert.EndsWith(" - second", lines[1]);
			File.Delete(file);
		}

		[Fact]
		public void MatchesRecipientServerByIp()
		{
			MailServerCollection ours = new MailServerCollection();
			ours.Add(new MailServer { Server = "127.0.0.2" });
			ours.Add(new MailServer { Server = "127.0.0.3" });
			RecipientServerList recipient = new RecipientServerList();
			recipient.MXServers.Add(new MailServer { Server = "127.0.0.3" });
			// MatchRecipient compares our servers with the recipient's MX servers and returns the
			// shared one as an IPAddress, or null when none is shared.
			Assert.Equal(IPAddress.Parse("127.0.0.3"), ours.MatchRecipient(recipient));

			RecipientServerList other = new RecipientServerList();
			other.MXServers.Add(new MailServer { Server = "127.0.0.9" });
			Assert.Null(ours.MatchRecipient(other));

			// Removing a server that is not in the collection changes nothing.
			MailServer third = ours[1];
			// The object passed is a new instance with the first server's address; afterwards the
			// string indexer must still return the very instance that was at index one.
			ours.Remove(new MailServer { Server = "127.0.0.2" });
			Assert.Same(third, ours["127.0.0.3"]);
		}
	}
}
