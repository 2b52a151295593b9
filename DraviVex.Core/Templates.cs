/*
 * Brands a MIME message with a campaign template. TransformMessage picks a template by sender and
 * first recipient, then hands it to FormatMessage. FormatMessage builds matching HTML and plain
 * text from the HTML, text or RTF body and loads the HTML into an MSHTML document. It removes any
 * earlier template, wraps the body HTML in a MailMessage XML element and runs the template's XSL
 * transform over it. It can then embed images as related MIME parts and fill directory placeholder
 * spans. A body attribute "istemplatized" marks branded output, and downloaded images are cached
 * on disk through a static table shared by every call.
 */
using System;
using MAPI.NET;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;

using System.Windows.Forms;
using System.Web;

using System.Collections;
using System.Net;

using mshtml;
using MAPI.NET.Mime;

using DraviVex.Core.Data;

namespace DraviVex.Core
{
	public class Templates
	{
		/// <summary>
		/// Maps a lowercased, trimmed image source URL to the full path of its downloaded copy in
		/// the image cache folder. EmbedImages reads it under its SyncRoot, and CacheImageToLocal
		/// writes to it while that lock is held.
		/// </summary>
		private static System.Collections.Hashtable cachedImages = new System.Collections.Hashtable();

		public Templates()
		{
		}

		/// <summary>
		/// Returns false only when the body already carries the template marker and
		/// reApplyTemplates is off. Otherwise it returns true, even when the XSL step failed,
		/// because transform exceptions are logged and swallowed. Other exceptions reach the
		/// caller. The template and the message stay locked for the whole run.
		/// </summary>
		public static bool FormatMessage(MessageTemplate messageTemplate, ref MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			lock (messageTemplate)
			{
				lock (message)
				{
					//use iHTMLDocument to transform HTML
					bool isCal = message.IsContentType("text/calendar");

					if (!isCal && message.Fields["Content-class"].Value == "urn:content-classes:calendarmessage")
						isCal = true;

					if (logger != null)
					{
						logger.LogToFile("IsCal:"+isCal.ToString());
						logger.LogToFile("CT:"+message.ContentType);
					}

					// Runs before any body is read, so a signed container is relabeled and its
					// .p7s parts are removed first.
					if (LocalData.SessionSettings.stripSignature)
					{
						if (logger != null)
						{
							logger.LogToFile("Checking for Digital Signature");
						}
						
						StripDigitalSignature(ref message, logger);
					}

					// The html value comes from the first non-empty source in the order HTML,
					// text, RTF. The text value is overwritten by each later source, so RTF text
					// wins when it is present.
					string html = "";
					string text = "";

					if ((message.HTMLBody != null) &&
						(message.HTMLBody.Trim() != ""))
					{
						if (logger != null)
						{
							logger.LogToFile("HTML BODY NOT NULL");
						}

						if (!LocalData.SessionSettings.stripHTML)
						{
							// With stripHTML on, keyword replacement is left for the plain-text
							// pass further down so that its output is not discarded.
							html = DataUtil.KeywordReplace(message.HTMLBody, messageTemplate.CompanyID);
						}
						else
						{
							html = message.HTMLBody;
						}

						// Text is derived from the HTML only when neither a text nor an RTF body
						// exists, since either would overwrite it later.
						if (html.Trim().Length>0)
						{
							if ((message.TextBody == null) ||
								(message.TextBody.Trim() == ""))
							{
								if ((message.RTFBody == null) ||
									(message.RTFBody.Trim() == ""))
								{
									// The MSHTML document is used as a parser:
									// clear/open/write/close loads the markup, and body.innerText
									// gives the rendered plain text.
									IHTMLDocument2 htmlDoc = (IHTMLDocument2)new HTMLDocumentClass();
									htmlDoc.clear();
									htmlDoc.open("", null, null, null);
									htmlDoc.write(new object[]{html});
									htmlDoc.close();

									if (logger != null)
									{
										logger.LogToFile("TEXT BODY IS NOTHING SETTING TEXT TO HTML");
									}
									text = htmlDoc.body.innerText;
									htmlDoc = null;
								}
							}
						}
					}
					if ((message.TextBody != null) &&
						(message.TextBody.Trim() != ""))
					{
						if (logger != null)
						{
							logger.LogToFile("TEXT BODY NOT NULL");
						}

						if ((html == null) ||
							(html == ""))
						{
							if (logger != null)
							{
								logger.LogToFile("SETTING HTML TO TEXT");
							}
							// The body is HTML-encoded before keyword replacement, so any markup
							// that replacement inserts survives. For example, "Hi\r\n<b>" becomes
							// "Hi<BR>&lt;b&gt;" inside the body.
							html = "<html><head/><body>"+
								DataUtil.KeywordReplace(HttpUtility.HtmlEncode(message.TextBody).Replace("\r\n", "<BR>"), messageTemplate.CompanyID) +
								"</body></html>";
						}

						text = message.TextBody;
					}

					if ((message.RTFBody != null) &&
						(message.RTFBody.Trim() != ""))
					{
						if (logger != null)
						{
							logger.LogToFile("RTF BODY NOT NULL");
						}
						RichTextBox rtb = new RichTextBox();
						rtb.Rtf = message.RTFBody;

						if ((html == null) ||
							(html == ""))
						{
							if (logger != null)
							{
								logger.LogToFile("SETTING HTML TO RTF");
							}
							// Line breaks are split on "\n" here, unlike the "\r\n" used for the
							// text body.
							html = "<html><head/><body>"+
								DataUtil.KeywordReplace(HttpUtility.HtmlEncode(rtb.Text).Replace("\n", "<BR>"), messageTemplate.CompanyID) +
								"</body></html>";
						}
						text = rtb.Text;
						rtb.Dispose();
					}
					// Guarantees that some document is parsed below, even when every body was
					// empty.
					if ((html == null) ||
						(html.Trim().Length==0))
					{
						if (logger != null)
						{
							logger.LogToFile("HTML EMPTY - SETTING TO EMPTY HTML");
						}
						html = "<html><head/><body></body></html>";
					}

					// Reduces the HTML to encoded plain text with <BR> breaks. The result has no
					// html or body wrapper of its own, so the parse below places it inside a body.
					if (LocalData.SessionSettings.stripHTML)
					{
						if (logger != null)
						{
							logger.LogToFile("Stripping HTML");
						}
						IHTMLDocument2 htmlDoc = (IHTMLDocument2)new HTMLDocumentClass();
						htmlDoc.clear();
						htmlDoc.open("", null, null, null);
						htmlDoc.write(new object[]{html});
						htmlDoc.close();

						html = DataUtil.KeywordReplace(HttpUtility.HtmlEncode(htmlDoc.body.innerText).Replace("\r\n", "<BR>"), messageTemplate.CompanyID);
						htmlDoc = null;
					}

					IHTMLDocument2 doc = (IHTMLDocument2)new HTMLDocumentClass();
					doc.clear();
					doc.open("", null, null, null);

					doc.write(new object[]{html});
					doc.close();
					doc.charset = "us-ascii";

					bool IsTemplatized = false;
				
					// This marker is set at the transform, calendar and FormatHTML steps. When it
					// is found and reapplying is off, the method returns before changing any body,
					// although the signature stripping above has already run.
					object oTemplatized = doc.body.getAttribute("istemplatized",0);
					if ((oTemplatized != null) && (oTemplatized.ToString().Trim() == "1"))
					{
						if (logger != null)
						{
							logger.LogToFile("A Template Has Been Applied");
						}
						if (!LocalData.SessionSettings.reApplyTemplates)
						{
							return false;
						}
						else
						{
							IsTemplatized = true;
						}
					}
					// Calendar messages skip the XSL step and are handled further down.
					if ((messageTemplate.XslTemplate != null) &&
						(!isCal))
					{
						string inputXml = "";
					
						if (doc.body.innerHTML != null)
						{
							if (IsTemplatized)
							{
								// Only the first TD with id "ContentCell" is processed, because
								// both the success path and the failure path break. First the
								// "trackImage" images under the cell's fourth ancestor are
								// removed. Then the cell's third ancestor, the table in the usual
								// TD/TR/TBODY/TABLE nesting, is replaced by the cell's inner HTML,
								// which restores the content the earlier template wrapped.
								foreach (IHTMLElement tdElement in (IHTMLElementCollection)doc.all.tags("TD"))
								{
									object oId = tdElement.getAttribute("id",0);
									if ((oId!=null) && (oId.ToString() == "ContentCell"))
									{
										if (logger != null)
										{
											logger.LogToFile("Stripping Previous Template");
										}
										try
										{
											try
											{
												foreach(IHTMLElement tc in (IHTMLElementCollection)((IHTMLElementCollection)tdElement.parentElement.parentElement.parentElement.parentElement.all).tags("IMG"))
												{
													object oTrackId = tc.getAttribute("id",0);
													if ((oTrackId!=null) && (oTrackId.ToString() == "trackImage"))
													{
														tc.outerHTML = "";
													}
												}
											}
											catch{}

											tdElement.parentElement.parentElement.parentElement.outerHTML = tdElement.innerHTML;

											// Runs after the old wrapper is gone, so related parts
											// that were referenced only by that wrapper count as
											// unused.
											StripUnusedEmbedded(doc, ref message, logger);
											break;
										}
										catch
										{
											break;
										}
									}
								}
							}
							inputXml = doc.body.innerHTML;
						}

						// Splits each "]]>" into "]]]]><![CDATA[>" so that the content cannot
						// close the CDATA section early. For example, "a]]>b" reads back as
						// "a]]>b" once parsed.
						string messageXml =
							"<MailMessage CampaignID=\"" + 
							messageTemplate.CampaignID + 
							"\"><![CDATA[" +
							inputXml.Replace("]]>", "]]]]><![CDATA[>") + 
							"]]></MailMessage>";

						// Everything from the Outlook header div onward is left out of the
						// transform and appended unchanged afterwards, and this replaces the XML
						// built just above.
						int headerLoc = inputXml.IndexOf("<DIV class=OutlookMessageHeader");

						string outlookHeader = null;

						if (headerLoc>=0)
						{
							string inputXmlBeforeHeader = inputXml.Substring(0, headerLoc);
							outlookHeader = inputXml.Substring(headerLoc);

							messageXml =
								"<MailMessage CampaignID=\"" + 
								messageTemplate.CampaignID + 
								"\"><![CDATA[" +
								inputXmlBeforeHeader.Replace("]]>", "]]]]><![CDATA[>") + 
								"]]></MailMessage>";
						}
							
						XmlDocument inputDoc = new XmlDocument();
					
						inputDoc.LoadXml(messageXml);
						try
						{
							// The transform object belongs to the template, so callers that share
							// the template run it one at a time.
							lock (messageTemplate.XslTransform)
							{
								StringWriter swOut = new StringWriter();

								messageTemplate.XslTransform.Transform(inputDoc.CreateNavigator(), null, swOut, null);

								html = swOut.ToString();
								IHTMLDocument2 htmlDoc = (IHTMLDocument2)new HTMLDocumentClass();
								htmlDoc.clear();
								htmlDoc.open("", null, null, null);
								htmlDoc.write(new object[]{html});
								htmlDoc.close();
								htmlDoc.charset = "us-ascii";

								if (messageTemplate.EmbedImages)
								{
									EmbedImages(ref htmlDoc, ref message, logger);
								}

								if (LocalData.SessionSettings.adEnabled)
								{
									LoadFieldsFromADS(ref htmlDoc, ref message, logger);
								}

								// The marker is set on the original document, whose serialization
								// becomes the final HTML.
								doc.body.setAttribute("istemplatized","1",0);

								if ((outlookHeader!=null) &&(outlookHeader!=""))
								{
									htmlDoc.body.innerHTML = htmlDoc.body.innerHTML + outlookHeader;
								}

								// The original body is emptied and serialized. Every ">&nbsp;<" in
								// that text is then replaced by the transformed body, which keeps
								// the original head and body attributes. If that text is absent,
								// the transformed body is not inserted.
								string s = htmlDoc.body.innerHTML;
								doc.body.innerHTML = "";

								html = GetOuterHTML(doc).Replace(">&nbsp;<", ">" + s + "<");
								html = HTMLEncoding.FixEntitiesHTML(html);

								doc = null;
								htmlDoc = null;
								if (logger != null)
								{
									logger.LogToFile("HTML Transformed");
								}
							}
						}
						catch (Exception ex)
						{
							if (logger != null)
							{
								logger.LogToFile("Message HTML Transform Error:"+ex.Message);
							}
							try
							{
								DebugLogger.LogErrorToEventLog("Message HTML Transform Error", ex);
							}
							catch{}
						}
					}

					// The footer is applied before the header, so the result is header + "\r\n" +
					// text + "\r\n" + footer.
					if ((messageTemplate.TextFooter != null)&&
						(messageTemplate.TextFooter.Trim() != ""))
					{
						if (logger != null)
						{
							logger.LogToFile("Applying footer to Text");
						}
						text = text + "\r\n" + messageTemplate.TextFooter;
					}

					if ((messageTemplate.TextHeader != null) &&
						(messageTemplate.TextHeader.Trim() != ""))
					{
						if (logger != null)
						{
							logger.LogToFile("Applying header to Text");
						}
						text = messageTemplate.TextHeader + "\r\n" + text;
					}

					// Rebuilt from the message's own HTML body rather than the html built above.
					// The text header and footer are added with "\r\n" turned into <BR/>.
					if (isCal)
					{
						if (logger != null)
						{
							logger.LogToFile("Calendar - Text Only");
						}
						doc = (IHTMLDocument2)new HTMLDocumentClass();
						doc.clear();
						doc.open("", null, null, null);
						doc.write(new object[]{message.HTMLBody});
						doc.close();
						doc.charset = "us-ascii";
						doc.body.setAttribute("istemplatized","1",0);

						if ((messageTemplate.TextFooter != null)&&
							(messageTemplate.TextFooter.Trim() != ""))
						{
							if (logger != null)
							{
								logger.LogToFile("Applying footer to CALENDAR HTML");
							}
							doc.body.innerHTML = doc.body.innerHTML + "<BR/>" + messageTemplate.TextFooter.Replace("\r\n", "<BR/>");
						}

						if ((messageTemplate.TextHeader != null) &&
							(messageTemplate.TextHeader.Trim() != ""))
						{
							if (logger != null)
							{
								logger.LogToFile("Applying header to CALENDAR HTML");
							}
							doc.body.innerHTML = messageTemplate.TextHeader.Replace("\r\n", "<BR/>") + "<BR/>" + doc.body.innerHTML;
						}


						html = GetOuterHTML(doc);

						message.HTMLBody = html;
						message.TextBody = text;

					}
					// For TNEF messages without a template only the text is written back, and with
					// a template only the HTML. All other messages, including calendars, get both.
					if (message.IsTNEFPart && (messageTemplate.XslTemplate == null))
					{
						if (logger != null)
						{
							logger.LogToFile("Message - TNEF no HTML");
						}
						message.TextBody = text;
					}
					else if (message.IsTNEFPart)
					{
						if (logger != null)
						{
							logger.LogToFile("Message - TNEF HTML");
						}
						message.HTMLBody = html;
					}
					else
					{
						if (logger != null)
						{
							logger.LogToFile("Message - NOT TNEF or Calendar");
						}
						message.TextBody = text;

						message.HTMLBody = html;
					}

					// Counted with an atomic increment on the shared report, even when the XSL
					// step failed.
					System.Threading.Interlocked.Increment(ref LocalData.Session.sessionReport.brandedMails);

					return true;
				}
			}
		}

		/// <summary>
		/// Looks for a multipart/related part by checking the current part's direct children. If
		/// none matches, it descends into the first child. For example, mixed → alternative →
		/// [text, related] is found on the second level. If a part with no children is reached,
		/// nothing is removed.
		/// </summary>
		private static void StripUnusedEmbedded(IHTMLDocument2 htmlDoc, ref MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			if (logger != null)
			{
				logger.LogToFile("Finding Multipart/Related to Strip-unused images");
			}
			BodyPart part = message;
			while (!part.IsContentType("multipart/related"))
			{
				if (part.BodyParts.Count == 0)
				{
					break;
				}

				bool Found = false;
				foreach (BodyPart bpart in part.BodyParts)
				{
					lock (bpart)
					{
						if (bpart.IsContentType("multipart/related"))
						{
							part = bpart;
							Found = true;
							break;
						}
					}
				}
				if (Found)
				{
					break;
				}
				part = part.BodyParts[0];
			}

			if ((part!=null) && (part.IsContentType("multipart/related")))
			{
				if (logger != null)
				{
					logger.LogToFile("Found Multipart/Related, Stripping unused");
				}
				// Parts to remove are collected first and removed after the loop, so the
				// collection is not changed while it is being enumerated.
				ArrayList bodyPartsToStrip = new ArrayList();
				foreach (BodyPart bPart in part.BodyParts)
				{
					if ((bPart.Fields.ContainsKey("Content-ID")))
					{
						string cid = bPart.Fields["Content-ID"].Value;

						if ((cid != null) && (cid != "") )
						{
							// Drops the first and last characters, the angle brackets, so "<abc>"
							// becomes "abc" and matches an img src of "cid:abc". A one-character
							// id is compared as it is.
							if (cid.Length > 1)
							{
								cid = cid.Remove(0,1);
								cid = cid.Remove(cid.Length-1,1);
							}
							bool found = false;
							foreach (IHTMLImgElement imgElement in htmlDoc.images)
							{
								if (imgElement.src == "cid:"+cid)
								{
									found = true;
									break;
								}
							}
							if (!found)
							{
								bodyPartsToStrip.Add(bPart);
							}
						}
					}
				}

				foreach (BodyPart bPart in bodyPartsToStrip)
				{
					part.BodyParts.Remove(bPart);
				}
			}
		}

		/// <summary>
		/// An image is embedded when embedAllImages is on or when its EMBEDIMAGE attribute parses
		/// as true. Values that are not boolean leave it off. Sources containing ".asp" and
		/// existing "cid:" references are skipped. A failure on one image is logged and the loop
		/// continues with the next.
		/// </summary>
		private static void EmbedImages(ref IHTMLDocument2 htmlDoc, ref MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			foreach (IHTMLImgElement imgElement in htmlDoc.images)
			{
				try
				{
					bool embed = false;
					if (!LocalData.SessionSettings.embedAllImages)
					{
						if (((IHTMLElement)imgElement).getAttribute("EMBEDIMAGE", 2)!=null)
						{
							try
							{
								embed = Convert.ToBoolean(((IHTMLElement)imgElement).getAttribute("EMBEDIMAGE", 2).ToString());
							}
							catch {}
						}
					}
					else
					{
						embed = true;
					}

					if (embed)
					{
						// Flag 2 reads the attribute as written in the markup rather than as a
						// resolved URL.
						string path = ((IHTMLElement)imgElement).getAttribute("SRC", 2).ToString();
						if ((path.IndexOf(".asp")==(-1)) && (!path.ToLower().StartsWith("cid:")))
						{
							lock (cachedImages.SyncRoot)
							{
								if (!cachedImages.ContainsKey(path.ToLower().Trim()))
								{
									if (logger != null)
									{
										logger.LogToFile("CachedImages Does NOT Contain:"+path.ToLower().Trim());
									}
									string origPath = path;
									Uri uri = new Uri(path);
									
									string ext = "";
									string s = uri.Segments[uri.Segments.Length-1];
									// The extension comes from the last dot of the last URL
									// segment, but only if a dot appears after the first
									// character. "logo.png" gives ".png", while ".htaccess" gives
									// "".
									if (s.IndexOf(".")>0)
									{
										ext = s.Substring(s.LastIndexOf("."));
									}

									// The same dashless GUID is used as the Content-ID and as the
									// cached file's name, which is how a cache hit recovers it
									// later.
									string cid = Guid.NewGuid().ToString().Replace("-","");

									FileInfo fi = new FileInfo(LocalData.SessionSettings.imageCachePath + @"\" + cid + ext);
									
									bool download = true;
									
									// File URIs are attached straight from their own path and are
									// not added to the cache. Other URIs are downloaded first, and
									// the call rewrites path to the cached copy.
									if (!uri.IsFile)
									{
										download = CacheImageToLocal(ref path, fi, logger);
									}
									
									if (download)
									{
										try
										{
											object newPart = message.AddRelatedPartOrAttachment(path, cid, DataUtil.GetProxy());
											if (newPart != null)
											{
												if (logger != null)
												{
													logger.LogToFile("Part is of Type:"+newPart.GetType().ToString());
												}
												imgElement.src = "cid:" + cid;
											}
											else
											{
												if (logger != null)
												{
													logger.LogToFile("Could not Embed Image: " + path);
												}
											}
										}
										catch (Exception ex)
										{
											if (logger != null)
											{
												logger.LogToFile("Could not Embed Image: " + path + "\r\nError:" + ex.Message + "\r\nStack:" + ex.StackTrace);
											}
											imgElement.src = origPath;
										}
									}
								}
								else
								{
									if (logger != null)
									{
										logger.LogToFile("CachedImages Does Contain:"+path.ToLower().Trim());
									}
									// On a cache hit the existing file is attached again, so every
									// message that uses the same URL shares one Content-ID.
									FileInfo fi = new FileInfo(cachedImages[path.ToLower().Trim()].ToString());

									if (fi.Exists)
									{
										if (logger != null)
										{
											logger.LogToFile("CachedImage Exists");
										}
										// Strips the extension from the cached file name to
										// recover the GUID: "<guid>.png" gives "<guid>".
										string cachedCid = fi.Name.Substring(0, fi.Name.Length-fi.Extension.Length);
										
										object newPart = message.AddRelatedPartOrAttachment(fi.FullName, cachedCid, DataUtil.GetProxy());
										if (newPart != null)
										{
											imgElement.src = "cid:" + cachedCid;
										}
										else
										{
											if (logger != null)
											{
												logger.LogToFile("Could not Embed Image: " + path);
											}
										}
									}
									else
									{
										// When the cached file has disappeared from disk, it is
										// downloaded again under a new GUID, exactly as on a cache
										// miss. The download then overwrites the table entry.
										if (logger != null)
										{
											logger.LogToFile("CachedImage Does Not Exists");
										}

										string origPath = path;

										Uri uri = new Uri(path);

										string ext = "";
										string s = uri.Segments[uri.Segments.Length-1];
										if (s.IndexOf(".")>0)
										{
											ext = s.Substring(s.LastIndexOf("."));
										}

										string cid = Guid.NewGuid().ToString().Replace("-","");

										FileInfo newfi = new FileInfo(LocalData.SessionSettings.imageCachePath + @"\" + cid + ext);
									
										bool download = true;
									
										if (!uri.IsFile)
										{
											download = CacheImageToLocal(ref path, newfi, logger);
										}
									
										if (download)
										{
											try
											{
												object newPart = message.AddRelatedPartOrAttachment(path, cid, DataUtil.GetProxy());
												if (newPart != null)
												{
													if (logger != null)
													{
														logger.LogToFile("Part is of Type:"+newPart.GetType().ToString());
													}
													imgElement.src = "cid:" + cid;
												}
												else
												{
													if (logger != null)
													{
														logger.LogToFile("Could not Embed Image: " + path);
													}
												}
											}
											catch (Exception ex)
											{
												if (logger != null)
												{
													logger.LogToFile("Could not Embed Image: " + path + "\r\nError:" + ex.Message + "\r\nStack:" + ex.StackTrace);
												}
												imgElement.src = origPath;
											}
										}
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					try
					{
						DebugLogger.LogErrorToEventLog("Error trying to Embed Image.", e);
					}
					catch {}
				}
			}
		}

		/// <summary>
		/// Downloads the image with a 20-second timeout through the configured proxy and returns
		/// true on success. It returns false on any exception, including a response that is not
		/// HTTP. On success, path is rewritten to the local file.
		/// </summary>
		private static bool CacheImageToLocal(ref string path, FileInfo file, DebugLogger logger)
		{
			try
			{
				WebRequest myRequest;
				HttpWebResponse myResponse;
				myRequest = WebRequest.Create(path);
				myRequest.Timeout = 20000;
				myRequest.Proxy = DataUtil.GetProxy();
				myResponse = (HttpWebResponse)myRequest.GetResponse();
			

				System.IO.Stream s = null;
				System.IO.FileStream fs = null;
				try
				{
					s = myResponse.GetResponseStream();
					fs = file.Create();
					Byte[] read = new Byte[256];
	
					int r = s.Read (read, 0, 256);
					fs.Write(read, 0, r);

					// The copy stops when Read returns 0, which signals end of stream.
					while (r>0)
					{
						r = s.Read(read, 0, 256);
						fs.Write(read, 0, r);
					}
				}
				finally
				{
					if (fs != null)
						fs.Close();
					myResponse.Close();
					if (s != null)
						s.Close();
				}

				// The cache key must be taken from the original URL before path is overwritten on
				// the next line.
				cachedImages[path.ToLower().Trim()] = file.FullName;
				path = file.FullName;
				if (logger!=null)
				{
					logger.LogToFile("Image Cached To: "+path);
				}
				return true;
			}
			catch (Exception e)
			{
				try
				{
					if (logger != null)
					{
						logger.LogToFile("Could Not Cache Image To Local: "+path);
					}
					DebugLogger.LogErrorToEventLog("Cannot Download Image to Local Internet Cache. Image: " + path, e);
				}
				catch{}
				return false;
			}
		}

		/// <summary>
		/// A span whose id starts with "dravivex_ad_", in any case, is a placeholder. Its content
		/// and styling are cleared, and it is filled with the value of the named field for the
		/// sender's address. If that fails, the whole span is removed.
		/// </summary>
		private static void LoadFieldsFromADS(ref IHTMLDocument2 htmlDoc, ref MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			foreach (IHTMLElement spanElement in (IHTMLElementCollection)htmlDoc.all.tags("span"))
			{
				try
				{
					if ((spanElement.id != null) &&
						(spanElement.id.ToLower().StartsWith("dravivex_ad_")))
					{
						try
						{
							spanElement.innerHTML = "";
							spanElement.style.width = "";
							spanElement.style.height = "";
							spanElement.style.backgroundColor = "";
							spanElement.style.fontWeight = "";
							spanElement.style.borderColor = "";
							spanElement.style.borderStyle = "";
							spanElement.style.color = "";
						}
						catch{}
						// The field name keeps its original case. For example, id
						// "dravivex_ad_Title" gives "Title".
						string adField = spanElement.id.Substring("dravivex_ad_".Length);

						// The value is set as innerText, so it is inserted as text rather than as
						// markup.
						spanElement.innerText = DataUtil.GetADField(adField, message.From.FullAddress);
					}
				}
				catch (Exception e)
				{
					if (logger != null)
					{
						logger.LogToFile("Could not Update Active Directory Placeholder:"+e.Message);
					}
					DebugLogger.LogErrorToEventLog("Could not Update Active Directory Placeholder.", e);

					try
					{
						spanElement.outerHTML = "";
					}
					catch{}
				}
			}
		}
		/// <summary>
		/// Returns true whenever a template was found and FormatMessage did not throw, even when
		/// FormatMessage returned false for an already templatized body. It returns false when no
		/// template is found or when any lookup or formatting exception occurs.
		/// </summary>
		public static bool TransformMessage(MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			try
			{
				string from = message.From.FullAddress.ToLower();
				string to = message.To[0].FullAddress.ToLower();
				
				if (logger != null)
				{
					logger.LogToFile("To Domain: " + DataUtil.GetDomain(to));
					logger.LogToFile("From Domain: " + DataUtil.GetDomain(from));
				}
				MessageTemplate messageTemplate = DataUtil.GetTemplate(from, to);

				if (messageTemplate != null)
				{
					try
					{
						if (logger != null)
						{
							logger.LogToFile("Applying Campaign Template: CampaignID = " + messageTemplate.CampaignID);
						}
						FormatMessage(messageTemplate, ref message, logger);
					}
					catch (Exception e)
					{
						if (logger != null)
						{
							logger.LogToFile("Cannot Format mail to Template: " + e.Message + "\r\nStack:" + e.StackTrace);
						}
						DebugLogger.LogErrorToEventLog("Cannot Format mail to Template.", e);
						return false;
					}
					return true;
				}
				else
				{
					if (logger != null)
					{
						logger.LogToFile("Template Not Found!");
					}
				}
			}
			catch (Exception e)
			{
				if (logger != null)
				{
					logger.LogToFile("Cannot Format mail to Template. Template Could not be Loaded: " + e.Message + "\r\nStack:" + e.StackTrace);
				}
				DebugLogger.LogErrorToEventLog("Cannot Format mail to Template. Template Could not be Loaded.", e);
			}
			return false;
		}

		private static void StripDigitalSignature(ref MAPI.NET.Mime.Message message, DebugLogger logger)
		{
			if (message.IsContentType("*/signed"))
			{
				if (logger != null)
				{
					logger.LogToFile("Message is Digitally Signed Changing to multipart/alternative");
				}

				message.ContentType = "multipart/alternative";
			}
			for(int i=0;i<message.BodyParts.Count;i++)
			{
				BodyPart part = message.BodyParts[i];
				if ((part.FileName != null) && (part.FileName.IndexOf(".p7s")>=0))
				{
					if (logger != null)
					{
						logger.LogToFile("Removing Digital Signature Attachment");
					}
					message.BodyParts.Remove(part);
					// Steps back after a removal so the part that moved into this index is not
					// skipped.
					i--;
				}
			}
		}

		/// <summary>
		/// Rebuilds a raw HTML string through the template's XSL and always returns true. If there
		/// is no body or no template, htmlData is left as it was. It is replaced by the transform
		/// output as soon as the transform succeeds, so a later error leaves that unmerged output
		/// in place.
		/// </summary>
		public static bool FormatHTML(MessageTemplate messageTemplate, ref string htmlData, DebugLogger logger)
		{
			IHTMLDocument2 doc = (IHTMLDocument2)new HTMLDocumentClass();
			doc.clear();
			doc.open("", null, null, null);
			doc.write(new object[]{htmlData});
			doc.close();

			if (doc.body != null)
			{
				foreach (HTMLIFrameClass frameElement in (IHTMLElementCollection)doc.all.tags("iframe"))
				{
					if (frameElement.src != null)
					{
						// Appends "||noDraviVexTemplate=1" to every iframe source before the body
						// is captured.
						frameElement.src = frameElement.src + "||noDraviVexTemplate=1";
					}
				}
				XmlDocument inputDoc = new XmlDocument();
				inputDoc.LoadXml(
					"<MailMessage CampaignID=\"" + 
					messageTemplate.CampaignID + 
					"\"><![CDATA[" +
					((doc.body != null && doc.body.innerHTML != null) ? doc.body.innerHTML.Replace("]]>", "]]]]><![CDATA[>") : "") +
					"]]></MailMessage>");

				if (messageTemplate.XslTemplate != null)
				{
					try
					{
						StringWriter swOut = new StringWriter();

						messageTemplate.XslTransform.Transform(inputDoc.CreateNavigator(), null, swOut, null);

						htmlData = swOut.ToString();
						IHTMLDocument2 newDoc = (IHTMLDocument2)new HTMLDocumentClass();
						newDoc.clear();
						newDoc.open("", null, null, null);
						newDoc.write(new object[]{htmlData});
						newDoc.close();
						newDoc.body.setAttribute("istemplatized","1",0);

						// Takes the first head of the transformed document and prepends the
						// content of each head from the original document, so the original head
						// entries come first.
						IHTMLElement headElement = (IHTMLElement)((IHTMLElementCollection)((IHTMLElementCollection)newDoc.body.parentElement.all).tags("head")).item(null, 0);
						foreach (IHTMLElement oldHeadElement in (IHTMLElementCollection)((IHTMLElementCollection)doc.body.parentElement.all).tags("head"))
						{
							headElement.innerHTML = oldHeadElement.innerHTML + headElement.innerHTML;
						}

						htmlData = GetOuterHTML(newDoc);

						newDoc = null;
					
						if (logger != null)
						{
							logger.LogToFile("HTML Transformed");
						}
					}
					catch (Exception e)
					{
						if (logger != null)
						{
							logger.LogToFile("Message HTML Transform Error:"+e.Message);
						}
						try
						{
							DebugLogger.LogErrorToEventLog("Message HTML Transform Error", e);
						}
						catch{}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Walks up from the body's parent until there is no further parent or the tag name is
		/// exactly "html", then returns that element's markup.
		/// </summary>
		private static string GetOuterHTML(IHTMLDocument2 document)
		{
			IHTMLElement bodyChild = document.body.parentElement;
			while ((bodyChild.parentElement != null) &&
				(bodyChild.tagName != "html"))
			{
				bodyChild = bodyChild.parentElement;
			}
			return bodyChild.outerHTML;
		}
	}
}
