namespace MAPI.NET.RTF
{
	/// <summary>
	/// Passing in teh RTF causes only an RTF copy is saved.
	/// The first call to get HTML or RTF will cause the conversion
	/// of either the HTML to RTF and or vice versa.
	/// Setting the RTF or HTML will cause the value to be returns with no 
	/// translation
	/// </summary>
	public class RTFFromToHTML
	{
		/// <summary>
		/// Null means this form has not been set or converted yet; only null triggers a conversion,
		/// and an empty string is returned as is.
		/// </summary>
		private string rtf=null;
		private string html=null;

		public RTFFromToHTML(string rtf)
		{
			this.rtf=rtf;
		}

		/// <summary>
		/// Get or set the RTF.  When set, the value is returned without
		/// conversion even if the HTML is in the object.
		/// Do not call to get and make changes to the value as it would
		/// not be reflected in the HTML.
		/// </summary>
		public string RTF
		{
			get
			{
				if(rtf==null)
					ConvertHTML();
				return rtf;
			}
			set
			{
				// Setting one form leaves the other untouched, so a later read of HTML returns the
				// older value rather than a conversion of this one.
				rtf=value;
			}
		}

		
		/// <summary>
		/// Get or set the HTML.  When set, the value is returned without
		/// conversion even if the RTF is in the object.
		/// Do not call to get and make changes to the value as it would
		/// not be reflected in the RTF.
		/// </summary>
		public string HTML
		{
			get
			{
				if(html==null)
					ConvertRTF();
				return html;
			}
			set
			{
				html=value;
			}
		}

		/// <summary>
		/// Called only when HTML is read while html is still null.
		/// </summary>
		private void ConvertRTF()
		{
			if(rtf!=null)
				html=RtfPipe.Rtf.ToHtml(rtf);
		}

		/// <summary>
		/// Called only when RTF is read while rtf is still null: the HTML's text with bold,
		/// italic, underline, paragraphs, line breaks and list items.
		/// </summary>
		private void ConvertHTML()
		{
			if(html==null)
				return;
			HtmlAgilityPack.HtmlDocument doc=new HtmlAgilityPack.HtmlDocument();
			doc.LoadHtml(html);
			System.Text.StringBuilder sb=new System.Text.StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs20 ");
			WriteRTF(doc.DocumentNode, sb);
			rtf=sb.Append("}").ToString();
		}

		private static void WriteRTF(HtmlAgilityPack.HtmlNode node, System.Text.StringBuilder sb)
		{
			if(node.NodeType==HtmlAgilityPack.HtmlNodeType.Text)
			{
				string text=HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText);
				text=System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ");
				foreach(char c in text)
				{
					if(c=='\\' || c=='{' || c=='}')
						sb.Append('\\').Append(c);
					else if(c>127)
						sb.Append("\\u").Append((int)(short)c).Append('?');
					else
						sb.Append(c);
				}
				return;
			}
			if(node.NodeType!=HtmlAgilityPack.HtmlNodeType.Element && node.NodeType!=HtmlAgilityPack.HtmlNodeType.Document)
				return;
			string open=null, close=null;
			switch(node.Name)
			{
				case "head": case "style": case "script": case "title":
					return;
				case "b": case "strong": open="{\\b "; close="}"; break;
				case "i": case "em": open="{\\i "; close="}"; break;
				case "u": open="{\\ul "; close="}"; break;
				case "br": sb.Append("\\line "); return;
				case "li": open="\\bullet\\tab "; close="\\par "; break;
				case "p": case "div": case "h1": case "h2": case "h3": case "tr": case "ul": case "ol": close="\\par "; break;
			}
			sb.Append(open);
			foreach(HtmlAgilityPack.HtmlNode child in node.ChildNodes)
				WriteRTF(child, sb);
			sb.Append(close);
		}
		
	}

}
