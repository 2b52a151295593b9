/*
 * Exercises template choice, keyword linking and message branding against the shared core fixture,
 * whose served data file defines the campaigns, keywords and exclusions these asserts expect. A
 * test either calls DataUtil directly or loads a message, runs Templates.TransformMessage on it
 * and parses the serialized result again through Branded before reading its bodies. Some tests
 * change registry settings through Setting; Dispose puts four flags back to False and the keyword
 * limit back to 6000. Session counters are read before and after a call because every test in the
 * collection shares the same session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraviVex.Core;
using DraviVex.Core.Data;
using MAPI.NET;
using MAPI.NET.Mime;
using Xunit;

namespace DraviVex.Tests
{
	/// <summary>
	/// Sharing the Core collection gives this class the same CoreFixture instance as the other
	/// classes in it, and xUnit does not run tests of one collection in parallel, which the shared
	/// registry and session need.
	/// </summary>
	[Collection("Core")]
	public class BrandingTests : IDisposable
	{
		private readonly CoreFixture fixture;
		/// <summary>
		/// Each instance gets its own temporary file for the DebugLogger handed to
		/// TransformMessage.
		/// </summary>
		private readonly string logFile = Path.GetTempFileName();
		private readonly DebugLogger log;

		public BrandingTests(CoreFixture fixture)
		{
			this.fixture = fixture;
			log = new DebugLogger(logFile);
		}

		public void Dispose()
		{
			// Only these four flags and KeywordLimit are reset here, so a test that changes any
			// other setting must restore it itself; LoadSettings then makes the reset values the
			// ones in force for the next test.
			foreach (string name in new[] { "StripHTML", "ReApplyTemplates", "EmbedAllImages", "ADEnabled" })
				CoreFixture.SetSetting(name, "False");
			CoreFixture.SetSetting("KeywordLimit", 6000);
			LocalData.Current.LoadSettings();
		}

		/// <summary>
		/// Writes the registry value and reloads the settings right away, so the very next call in
		/// the test sees the change.
		/// </summary>
		static void Setting(string name, object value)
		{
			CoreFixture.SetSetting(name, value);
			LocalData.Current.LoadSettings();
		}

		/// <summary>
		/// Builds a minimal message with CRLF line ends; extra headers must each end in CRLF
		/// because they are spliced in just before Content-Type, and the empty line after
		/// Content-Type separates headers from body.
		/// </summary>
		static Message Mail(string from, string to, string contentType, string body, string headers = "")
		{
			return new Message("From: " + from + "\r\nTo: " + to + "\r\nSubject: Test\r\n" + headers + "Content-Type: " + contentType + "\r\n\r\n" + body + "\r\n");
		}

		/// <summary>
		/// Serializes the message and parses the text again, so the asserts see the bodies as they
		/// come out of serialization rather than the in-memory state left by the transform.
		/// </summary>
		static Message Branded(Message msg)
		{
			return new Message(msg.ToString());
		}

		[Fact]
		public void TemplateRulesTakePrecedenceInOrder()
		{
			// Precedence as shown: a receiver address rule (300) beats its receiver domain rule
			// (200), a sender address rule (400) beats the sender domain rule (100), a receiver
			// rule beats the sender domain rule, and a sender domain with no rule gives null.
			Assert.Equal("300", DataUtil.GetTemplate("ann@example.com", "vip@partner.example").CampaignID);
			Assert.Equal("200", DataUtil.GetTemplate("ann@example.com", "someone@partner.example").CampaignID);
			Assert.Equal("400", DataUtil.GetTemplate("boss@example.com", "someone@else.example").CampaignID);
			Assert.Equal("100", DataUtil.GetTemplate("ann@example.com", "someone@else.example").CampaignID);
			Assert.Null(DataUtil.GetTemplate("ann@other.example", "someone@else.example"));
		}

		[Fact]
		public void ExcludedReceiversGetNoTemplate()
		{
			// Exclusion works by full address and by whole domain, and the address exclusion wins
			// over the partner.example rule that would otherwise give 200.
			Assert.Null(DataUtil.GetTemplate("ann@example.com", "noreply@partner.example"));
			Assert.Null(DataUtil.GetTemplate("ann@example.com", "someone@excluded.example"));
		}

		[Fact]
		public void SeveralCampaignsOnOneRuleAreAllUsed()
		{
			HashSet<string> seen = new HashSet<string>();
			// Forty calls give each of the rule's campaigns many chances to be picked; the sorted
			// set must then hold exactly both, no more and no fewer.
			for (int i = 0; i < 40; i++)
				seen.Add(DataUtil.GetTemplate("ann@example.com", "someone@multi.example").CampaignID);
			Assert.Equal(new[] { "300", "400" }, seen.OrderBy(s => s));
		}

		[Fact]
		public void KeywordsOfTheCompanyBecomeLinks()
		{
			// The counter belongs to the whole session, so the test compares against its value
			// before the call.
			int found = LocalData.Session.sessionReport.keywordsFound;
			string html = DataUtil.KeywordReplace("<p>A widget and a gadget.</p><p>Widget</p>", "C1");
			// Matching ignores case while the link keeps the text's own case, as with Widget, and
			// every occurrence is linked: three links, which is why the counter must grow by 3.
			Assert.Equal("<p>A <a href=\"http://www.example.com/widget\">widget</a> and a <a href=\"http://www.example.com/gadget\">gadget</a>.</p><p><a href=\"http://www.example.com/widget\">Widget</a></p>", html);
			Assert.Equal(found + 3, LocalData.Session.sessionReport.keywordsFound);
			// Keywords are looked up per company, so C2 maps the same word to another URL.
			Assert.Contains("http://other.example/widget", DataUtil.KeywordReplace("<p>widget</p>", "C2"));

			// With KeywordLimit lowered to 10 even this short HTML comes back without links;
			// Dispose sets the limit back to 6000.
			Setting("KeywordLimit", 10);
			Assert.Equal("<p>A widget</p>", DataUtil.KeywordReplace("<p>A widget</p>", "C1"));
		}

		[Fact]
		public void HtmlMailGetsTheTemplate()
		{
			int branded = LocalData.Session.sessionReport.brandedMails;
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("ann@example.com");
			msg.To = new AddressList("dave@else.example");
			// The original HTML goes into the ContentCell of template 100, and the text body gets
			// the template's text header above and its footer below.
			Assert.True(Templates.TransformMessage(msg, log));

			Message result = Branded(msg);
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
			Assert.Contains("<td id=\"ContentCell\"><p>Hello <b>Bob</b>, the figures are attached.</p></td>", result.HTMLBody);
			// The istemplatized attribute is the mark a branded HTML body carries, checked again
			// in the re-branding test.
			Assert.Contains("istemplatized=\"1\"", result.HTMLBody);
			Assert.StartsWith("Example Ltd\r\nHello Bob", result.TextBody);
			Assert.EndsWith("soft break.\r\nwww.example.com", result.TextBody.TrimEnd());
			Assert.Equal(branded + 1, LocalData.Session.sessionReport.brandedMails);
		}

		[Fact]
		public void TextOnlyMailGetsHeaderAndFooter()
		{
			Message msg = Mail("ann@example.com", "dave@else.example", "text/plain", "Plain words.");
			Templates.TransformMessage(msg, log);
			// A plain text mail is framed as header CRLF body, then an empty line, then the
			// footer.
			Assert.Equal("Example Ltd\r\nPlain words.\r\n\r\nwww.example.com", Branded(msg).TextBody.TrimEnd());
		}

		[Fact]
		public void RtfTnefMailGetsAnHtmlBody()
		{
			Message msg = MapiNetTests.Load("tnef.eml");
			msg.From = new Address("ann@example.com");
			// The TNEF mail ends up as an HTML message with template 100 around the text of its
			// RTF body.
			Templates.TransformMessage(msg, log);

			Message result = Branded(msg);
			Assert.Equal(MessageType.HTML, result.MessageType);
			Assert.Contains("<td>Campaign 100</td>", result.HTMLBody);
			Assert.Contains("Hello world, plain text.", result.HTMLBody);
		}

		[Fact]
		public void TnefHtmlMailIsBrandedWithKeywords()
		{
			Message msg = MapiNetTests.Load("tnef.eml");
			msg.From = new Address("ann@example.com");
			// Once an HTML body is set, that body is the one branded, and keyword links are added
			// to it too.
			msg.HTMLBody = "<p>The new widget</p>";
			Templates.TransformMessage(msg, log);

			string html = Branded(msg).HTMLBody;
			Assert.Contains("<td>Campaign 100</td>", html);
			Assert.Contains("<p>The new <a href=\"http://www.example.com/widget\">widget</a></p>", html);
		}

		[Fact]
		public void CalendarMailGetsTextHeaderAndFooterOnly()
		{
			string body = "--b1\r\nContent-Type: text/plain\r\n\r\nMeet me.\r\n--b1\r\nContent-Type: text/html\r\n\r\n<html><body><p>Meet me.</p></body></html>\r\n" +
				"--b1\r\nContent-Type: text/calendar; method=REQUEST\r\n\r\nBEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Meet\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n--b1--";
			// The Content-class header marks the mail as a calendar message.
			Message msg = Mail("ann@example.com", "dave@else.example", "multipart/alternative; boundary=\"b1\"", body, "Content-class: urn:content-classes:calendarmessage\r\n");
			Templates.TransformMessage(msg, log);

			Message result = Branded(msg);
			// A calendar mail gets no template table: the HTML only gets the footer after a br,
			// the text part gets the header, and the text/calendar part still parses with its
			// SUMMARY.
			Assert.DoesNotContain("Campaign", result.HTMLBody);
			Assert.Contains("Meet me.</p><br>www.example.com", result.HTMLBody);
			Assert.StartsWith("Example Ltd\r\nMeet me.", result.TextBody);
			Assert.Equal("Meet", CalendarUtil.GetCalendarXml(result).DocumentElement.SelectSingleNode("vevent").Attributes["SUMMARY"].Value);
		}

		[Fact]
		public void SignatureIsStripped()
		{
			string body = "--s1\r\nContent-Type: text/plain\r\n\r\nSigned text.\r\n--s1\r\nContent-Type: application/pkcs7-signature; name=smime.p7s\r\n" +
				"Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"smime.p7s\"\r\n\r\nAAEC\r\n--s1--";
			Message msg = Mail("ann@example.com", "dave@else.example", "multipart/signed; protocol=\"application/pkcs7-signature\"; boundary=\"s1\"", body);
			Templates.TransformMessage(msg, log);

			Message result = Branded(msg);
			// The signed wrapper is replaced by multipart/alternative with a single body part, and
			// the text inside it is branded.
			Assert.Equal("multipart/alternative", result.ContentType);
			Assert.Single(result.BodyParts);
			Assert.StartsWith("Example Ltd\r\nSigned text.", result.TextBody);
		}

		[Fact]
		public void StripHtmlKeepsOnlyTheText()
		{
			// With StripHTML the paragraph and bold tags are dropped and the bare text fills the
			// ContentCell.
			Setting("StripHTML", "True");
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("ann@example.com");
			Templates.TransformMessage(msg, log);
			Assert.Contains("<td id=\"ContentCell\">Hello Bob, the figures are attached.</td>", Branded(msg).HTMLBody);
		}

		[Fact]
		public void BrandedMailIsNotBrandedAgainUnlessReApplied()
		{
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("ann@example.com");
			Templates.TransformMessage(msg, log);
			string once = Branded(msg).HTMLBody;
			int branded = LocalData.Session.sessionReport.brandedMails;

			// A second transform of the branded message changes neither the HTML nor the branded
			// counter.
			Templates.TransformMessage(msg, log);
			Assert.Equal(once, Branded(msg).HTMLBody);
			Assert.Equal(branded, LocalData.Session.sessionReport.brandedMails);

			// With ReApplyTemplates and a receiver that selects campaign 200, the old template is
			// replaced rather than nested: the original content survives and campaign 100 is gone.
			Setting("ReApplyTemplates", "True");
			msg.To = new AddressList("someone@partner.example");
			Templates.TransformMessage(msg, log);
			string again = Branded(msg).HTMLBody;
			Assert.Contains("<td>Campaign 200</td>", again);
			Assert.DoesNotContain("Campaign 100", again);
			Assert.Contains("<p>Hello <b>Bob</b>, the figures are attached.</p>", again);
		}

		[Fact]
		public void QuotedOutlookReplyStaysBelowTheTemplate()
		{
			Message msg = Mail("ann@example.com", "dave@else.example", "text/html", "<html><body><P>My answer</P>" +
				"<DIV class=OutlookMessageHeader lang=en-us dir=ltr align=left><HR>From: Dave</DIV><P>Dave's question</P></body></html>");
			// Only the new answer goes into the ContentCell; the quoted header div and everything
			// after it follow the closing table, with tags written in lower case.
			Templates.TransformMessage(msg, log);
			string html = Branded(msg).HTMLBody;
			Assert.Contains("<td id=\"ContentCell\"><p>My answer</p></td>", html);
			Assert.Contains("</table><div class=OutlookMessageHeader lang=en-us dir=ltr align=left><hr>From: Dave</div><p>Dave's question</p>", html);
		}

		[Fact]
		public void FormatHtmlWrapsAnHtmlString()
		{
			string html = "<html><head><title>T</title></head><body><p>Hi widget</p></body></html>";
			// FormatHTML rewrites the string passed by ref, wrapping the body in the template
			// while keeping the original head; it adds no keyword links, so the widget stays plain
			// text.
			Templates.FormatHTML((MessageTemplate)LocalData.Session.sessionData.templates["100"], ref html, log);
			Assert.Contains("<td>Campaign 100</td>", html);
			Assert.Contains("<td id=\"ContentCell\"><p>Hi widget</p></td>", html);
			Assert.Contains("istemplatized=\"1\"", html);
			Assert.Contains("<head><title>T</title></head>", html);
		}

		/// <summary>
		/// Returns the Content-ID parts under the multipart/related part, which is the message
		/// itself or its first direct child of that type; First throws if there is none.
		/// </summary>
		static List<BodyPart> Related(Message msg)
		{
			BodyPart related = msg.IsContentType("multipart/related") ? msg : msg.BodyParts.Cast<BodyPart>().First(p => p.IsContentType("multipart/related"));
			return related.BodyParts.Cast<BodyPart>().Where(p => p.Fields.ContainsKey("Content-ID")).ToList();
		}

		[Fact]
		public void MarkedImagesAreEmbeddedAndCached()
		{
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("boss@example.com");
			int requests = fixture.ImageRequests;
			Templates.TransformMessage(msg, log);

			Message result = Branded(msg);
			List<BodyPart> images = Related(result);
			// Two marked images are embedded as image/gif parts referenced by cid in the HTML,
			// while logo.gif in the fixture folder stays referenced by its file URL.
			Assert.Equal(2, images.Count);
			foreach (BodyPart image in images)
			{
				Assert.Equal("image/gif", image.ContentType);
				Assert.Contains("src=\"cid:" + image.Fields["Content-ID"].Value.Trim('<', '>') + "\"", result.HTMLBody);
			}
			Assert.Contains("src=\"" + new Uri(fixture.Folder).AbsoluteUri + "/logo.gif\">", result.HTMLBody);
			// One request reached the local image server, so one of the two embedded images came
			// over HTTP.
			Assert.Equal(requests + 1, fixture.ImageRequests);
			string[] cached = Directory.GetFiles(Path.Combine(fixture.Folder, "cache"));
			Assert.NotEmpty(cached);

			// The http image comes from the cache the second time.
			Message second = MapiNetTests.Load("sample.eml");
			second.From = new Address("boss@example.com");
			Templates.TransformMessage(second, log);
			Assert.Equal(requests + 1, fixture.ImageRequests);
			// The embedded part's Content-ID is a cached file name without its extension, in angle
			// brackets.
			Assert.Contains(Related(Branded(second)), p => cached.Any(c => p.Fields["Content-ID"].Value == "<" + Path.GetFileNameWithoutExtension(c) + ">"));
		}

		[Fact]
		public void EmbedAllImagesEmbedsUnmarkedOnesToo()
		{
			Setting("EmbedAllImages", "True");
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("boss@example.com");
			Templates.TransformMessage(msg, log);
			// EmbedAllImages embeds the unmarked image as well: three related parts instead of
			// two.
			Assert.Equal(3, Related(Branded(msg)).Count);
		}

		[Fact]
		public void ActiveDirectoryFieldsFillThePlaceholders()
		{
			fixture.StartLdap();
			Setting("ADEnabled", "True");
			Message msg = MapiNetTests.Load("sample.eml");
			msg.From = new Address("boss@example.com");
			Templates.TransformMessage(msg, log);
			// The sender's directory title fills the placeholder span.
			Assert.Contains("<span id=\"dravivex_ad_title\">Chief Executive</span>", Branded(msg).HTMLBody);

			Message unknown = MapiNetTests.Load("sample.eml");
			unknown.From = new Address("nobody@example.com");
			// A sender without a directory entry is still branded, but the placeholder span is
			// removed rather than left empty.
			Templates.TransformMessage(unknown, log);
			string html = Branded(unknown).HTMLBody;
			Assert.Contains("ContentCell", html);
			Assert.DoesNotContain("dravivex_ad_title", html);
		}
	}
}
