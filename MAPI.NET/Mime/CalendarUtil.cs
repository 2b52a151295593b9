using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// Converts calendar content between text and xml.
	/// </summary>
	public class CalendarUtil
	{
		#region Method - GetCalendarXml
		/// <summary>
		/// Returns the XML of the first text/calendar part found, or null when the message is not a
		/// calendar and holds none.
		/// </summary>
		public static XmlDocument GetCalendarXml(Message message)
		{
			//********************************
			// First determine if this message is a calendar invite.
			if(message.ContentType == "text/calendar")
			{
				// An exact string compare, so a content type carrying parameters or different
				// casing falls through to the multipart test.
				return GetCalendarXml((BodyPart)message);
			}
			else if(message.IsContentType("multipart/*"))
			{
				BodyPart tempPart = message;
				// Searches breadth-first inside each level but only descends into the first child.
				// A calendar inside a later multipart sibling is never found.
				while(tempPart.IsContentType("multipart/*") && tempPart.BodyParts.Count > 0)
				{
					foreach(BodyPart part in tempPart.BodyParts)
					{
						if(part.IsContentType("text/calendar"))
						{
							return GetCalendarXml(part);
						}
					}

					tempPart = tempPart.BodyParts[0];
				}

				return null;
			}
			else
			{
				return null;
			}
		}
		#endregion

		#region Method - SetCalendarTextFromXml
		/// <summary>
		/// Unlike the reader, this writes to every text/calendar part at each level visited, not
		/// just the first one.
		/// </summary>
		public static void SetCalendarTextFromXml(Message message, XmlDocument calendarXml)
		{
			//********************************
			// First determine if this message is a calendar invite.
			if(message.ContentType == "text/calendar")
			{
				SetCalendarTextFromXml((BodyPart)message, calendarXml);
				return;
			}
			else if(message.IsContentType("multipart/*"))
			{
				BodyPart tempPart = message;
				while(tempPart.IsContentType("multipart/*") && tempPart.BodyParts.Count > 0)
				{
					foreach(BodyPart part in tempPart.BodyParts)
					{
						if(part.IsContentType("text/calendar"))
						{
							SetCalendarTextFromXml(part, calendarXml);
						}
					}

					tempPart = tempPart.BodyParts[0];
				}
			}
		}
		#endregion

		#region Method - GetCalendarXml
		/// <summary>
		/// Returns null for TNEF parts. Otherwise builds a vcalendar element tree: each BEGIN:/END:
		/// pair becomes a nested element and each NAME:value line an attribute.
		/// </summary>
		public static XmlDocument GetCalendarXml(BodyPart calPart)
		{		
			//********************************
			// We got our calendar contents, lets start converting it to xml....for easy
			// transfer across wires and other parts of this program.
			if(!calPart.IsTNEFPart)
			{
				
				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<vcalendar></vcalendar>");

				//********************************
				// Now we are going to parse by line.....so, this is going to be the fun part.
				string messageText = calPart.Body.ReadTextToEnd();
				System.IO.StringReader reader = new StringReader( messageText );

				// Current line we are processing.
				string currentLine = "";

				// Current xml element we are editing.
				XmlElement currentElement = null;

				// Current xml attribute we are editing.
				XmlAttribute currentAttribute = null;

				// current attribute value we might be working with.
				string currentAttributeValue = "";

				// Relies on one property per line. A line holding no colon and not starting with
				// whitespace is kept in currentAttributeValue as possible text for the next folded
				// line.
				while( (currentLine = reader.ReadLine()) != null )
				{
					//********************************
					// look for "begin" lines.
					if(currentLine.ToLower().StartsWith("begin:"))
					{
						// "begin:" is 6 characters, so for example "BEGIN:VEVENT" yields "vevent".
						string calPartName = currentLine.Substring(6).ToLower();
						if(calPartName == "vcalendar") //Root element
						{
							currentElement = xml.DocumentElement;
						}
						else if(currentElement != null)
						{
							XmlElement newElement = xml.CreateElement(calPartName);
							currentElement.AppendChild(newElement);
							currentElement = newElement;
						}
						else
						{
							// Any BEGIN before BEGIN:VCALENDAR has no parent element to attach to.
							throw new Exception("Could not find begin:vcalendar");
						}
					}
						//********************************
						// look for "end" lines.
					else if(currentLine.ToLower().StartsWith("end:"))
					{
                        string calPartName = currentLine.Substring(4).ToLower();
						// An END whose name does not match the open element is ignored, so the
						// nesting stays as it was.
						if(currentElement.Name == calPartName)
						{
							// Closing the root clears currentElement, so a later BEGIN other than
							// vcalendar throws.
							if(currentElement.ParentNode is XmlDocument)
							{
								currentElement = null;
							}
							else
							{
								currentElement = (XmlElement)currentElement.ParentNode;
							}
						}
					}
						//********************************
						// enclosed text (remove starting tab or space)
					else if(currentLine.StartsWith(" ") || currentLine.StartsWith("\t"))
					{
						// Pretend as if the last unparsed text was not written.
						string newAttributeValue = currentAttributeValue + currentLine.Substring(1);
						// The carried text is used up here; only the branch below carries it on.
						currentAttributeValue = "";

						// check for ":", words to the left are element names, and words to the right are
						// enclosed attribute values.
						if(newAttributeValue.IndexOf(":") > 0)
						{
							string attName = newAttributeValue.Substring(0, newAttributeValue.IndexOf(":"));
							string attValue = newAttributeValue.Substring(newAttributeValue.IndexOf(":") + 1);
							string parameter = null;
							if(attName.IndexOf(";") > 0)
							{
								parameter = attName.Substring( attName.IndexOf(";") + 1);
								attName = attName.Substring( 0, attName.IndexOf(";"));
							}
							currentAttribute = SetProperty(currentElement, attName, parameter, attValue);
						}
						else if(currentAttribute != null)
						{
							// A folded line continues the last attribute's value.
							currentAttribute.Value += newAttributeValue;
						}
						else
						{
							currentAttributeValue = newAttributeValue;
						}
					}
						//********************************
						// enclosed text
					else if(currentLine.IndexOf(":") > 0)
					{
						// Splits at the first colon, so a value may itself contain colons. For
						// example "DTSTART;TZID=X:2020" gives the name "DTSTART;TZID=X" and the
						// value "2020".
						string attName = currentLine.Substring(0, currentLine.IndexOf(":"));
						string attValue = currentLine.Substring(currentLine.IndexOf(":") + 1);
						string parameter = null;
						if(attName.IndexOf(";") > 0)
						{
							// Refine the attribute, 
							parameter = attName.Substring( attName.IndexOf(";") + 1);
							// For "DTSTART;TZID=X" the parameter is "TZID=X" and the attribute
							// name is "DTSTART". Only the text up to the first semicolon names the
							// attribute.
							attName = attName.Substring( 0, attName.IndexOf(";"));
						}

						// Store the value and the parameter, and make this the new current attribute.
						currentAttribute = SetProperty(currentElement, attName, parameter, attValue);
					}
					else // This is possibly the last enclosing attribute value text part.
					{
						currentAttributeValue = currentLine;
					}
				
				}
				
				// Set after parsing, so these override any PRODID or VERSION read from the text.
				xml.DocumentElement.SetAttribute("PRODID", "MAPI.NET (visit www.vendor.example)");
				xml.DocumentElement.SetAttribute("VERSION", "2.0");
				return xml;
			}
			else
			{
				return null;
			}
		}
		#endregion

		/// <summary>
		/// Stores a property line. The first line of a name becomes an attribute, and its parameter
		/// a child element marked PARAM. A repeated name (ATTENDEE, ATTENDEE) becomes a PARAM
		/// child holding its own parameter and, in VALUE, its value. Returns the attribute holding
		/// the value, which folded lines continue.
		/// </summary>
		private static XmlAttribute SetProperty(XmlElement element, string attName, string parameter, string attValue)
		{
			bool repeated = element.HasAttribute(attName);
			if(parameter != null || repeated)
			{
				// Marks the parameter child so WriteElement skips it as a nested component and
				// only joins it back into its property line.
				XmlElement newElement = element.OwnerDocument.CreateElement(attName);
				newElement.InnerText = parameter ?? "";
				newElement.SetAttribute("PARAM", "true");
				element.AppendChild(newElement);
				if(repeated)
				{
					newElement.SetAttribute("VALUE", attValue);
					return newElement.Attributes["VALUE"];
				}
			}
			element.SetAttribute(attName, attValue);
			return element.Attributes[ attName ];
		}

		#region Method - SetCalendarTextFromXml
		public static void SetCalendarTextFromXml(BodyPart calPart, XmlDocument calendarXml)
		{
			if(!calPart.IsTNEFPart)
			{
				string calendarText = GetCalendarTextFromXml(calendarXml);
				// Folds lines to width 75 with a leading space on continuation lines. The parser
				// above unfolds lines starting with a space or tab.
				calendarText = Utils.FormatEncodedString(calendarText, 75, "", " ");
				// Replaces the body with an empty stream that keeps the part's encoding and type,
				// then writes the text through the ContentStream text encoding.
				calPart.Body = new ContentStream(calPart.ContentTransferEncoding, calPart.ContentType);
				calPart.Body.WriteText( calendarText );
			}
		}

		public static string GetCalendarTextFromXml(XmlDocument calendarXml)
		{
			System.IO.StringWriter writer = new StringWriter();
			writer.WriteLine("BEGIN:VCALENDAR");
			WriteElement( calendarXml.DocumentElement, ref writer );
			writer.WriteLine("END:VCALENDAR");
			return writer.ToString();
		}

		/// <summary>
		/// Writes the attributes as property lines first, then each child element as a BEGIN/END
		/// block, in document order.
		/// </summary>
		private static void WriteElement(XmlElement element, ref StringWriter writer)
		{
			//********************************
			// begin each element with associated name/value (or parameter)
			foreach(XmlAttribute attribute in element.Attributes)
			{
				string attName = attribute.Name;
				// Looks for a child element named after the attribute. If one exists, its text is
				// the parameter and is written back as NAME;param:value.
				XmlElement paramElement = (XmlElement)element.SelectSingleNode( attName + "[not(@VALUE)]" );
				if(paramElement != null)
				{
					writer.WriteLine( attribute.Name + ";" + paramElement.InnerText  + ":" + attribute.Value );
				}
				else
				{
					writer.WriteLine( attribute.Name + ":" + attribute.Value );
				}

				// Each repeated line of the same name follows, with its own parameter.
				foreach(XmlElement repeated in element.SelectNodes( attName + "[@VALUE]" ))
				{
					writer.WriteLine( attribute.Name + (repeated.InnerText != "" ? ";" + repeated.InnerText : "") + ":" + repeated.GetAttribute("VALUE") );
				}
			}

			//********************************
			// Now go through each of the children.
			foreach(XmlNode childNode in element.ChildNodes)
			{
				// Don't parse param elements.
				if(childNode is XmlElement && ((XmlElement)childNode).GetAttribute("PARAM") != "true")
				{
					writer.WriteLine("BEGIN:" + childNode.Name.ToUpper() );
					WriteElement( (XmlElement)childNode, ref writer );
					writer.WriteLine("END:" + childNode.Name.ToUpper() );
				}
			}
		}
		#endregion
	}
}
