// Stand-in for the Microsoft.mshtml interop (Internet Explorer's HTML document object, namespace
// mshtml): the members that DraviVex.Core's Templates calls, over HtmlAgilityPack. Like Internet
// Explorer, a written document always has html, head and body elements and a tbody in each table.
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace mshtml
{
	public interface IHTMLDocument2
	{
		void clear();
		object open(string url, object name, object features, object replace);
		void write(params object[] psarray);
		void close();
		string charset { get; set; }
		IHTMLElement body { get; }
		IHTMLElementCollection all { get; }
		IHTMLElementCollection images { get; }
	}

	public interface IHTMLElement
	{
		object getAttribute(string strAttributeName, int lFlags);
		void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
		string innerHTML { get; set; }
		string outerHTML { get; set; }
		string innerText { get; set; }
		string id { get; }
		string tagName { get; }
		IHTMLElement parentElement { get; }
		object all { get; }
		IHTMLStyle style { get; }
	}

	public interface IHTMLImgElement
	{
		string src { get; set; }
	}

	public interface IHTMLStyle
	{
		string width { set; }
		string height { set; }
		string backgroundColor { set; }
		string fontWeight { set; }
		string borderColor { set; }
		string borderStyle { set; }
		string color { set; }
	}

	public interface IHTMLElementCollection : IEnumerable
	{
		object tags(object tagName);
		object item(object name, object index);
	}

	public class HTMLDocumentClass : IHTMLDocument2
	{
		private HtmlDocument document = new HtmlDocument();
		private StringBuilder written = new StringBuilder();

		public string charset { get; set; }

		public void clear()
		{
			written.Length = 0;
		}

		public object open(string url, object name, object features, object replace)
		{
			written.Length = 0;
			return this;
		}

		public void write(params object[] psarray)
		{
			foreach (object o in psarray)
				written.Append(o);
		}

		/// <summary>Parses what was written.</summary>
		public void close()
		{
			document = new HtmlDocument();
			// Tags are written back in the case they were read in (Outlook writes "<DIV class=...").
			document.OptionOutputOriginalCase = true;
			document.LoadHtml(written.ToString());
			HtmlNode html = document.DocumentNode.SelectSingleNode("//html");
			if (html == null || html.SelectSingleNode("body") == null)
			{
				string content = html == null ? written.ToString() : html.InnerHtml;
				document = new HtmlDocument();
				document.OptionOutputOriginalCase = true;
				document.LoadHtml("<html><head></head><body>" + content + "</body></html>");
			}
			foreach (HtmlNode table in new System.Collections.Generic.List<HtmlNode>(document.DocumentNode.Descendants("table")))
			{
				HtmlNode tbody = null;
				foreach (HtmlNode row in new System.Collections.Generic.List<HtmlNode>(table.ChildNodes))
				{
					if (row.Name != "tr")
						continue;
					if (tbody == null)
						tbody = table.InsertBefore(document.CreateElement("tbody"), row);
					table.RemoveChild(row);
					tbody.AppendChild(row);
				}
			}
		}

		public IHTMLElement body
		{
			get { return HTMLElementClass.Wrap(document.DocumentNode.SelectSingleNode("//body")); }
		}

		public IHTMLElementCollection all
		{
			get { return new ElementCollection(document.DocumentNode.Descendants()); }
		}

		public IHTMLElementCollection images
		{
			get { return (IHTMLElementCollection)all.tags("img"); }
		}
	}

	public class HTMLElementClass : IHTMLElement, IHTMLImgElement, IHTMLStyle
	{
		protected readonly HtmlNode node;

		protected HTMLElementClass(HtmlNode node)
		{
			this.node = node;
		}

		internal static HTMLElementClass Wrap(HtmlNode node)
		{
			if (node == null || node.NodeType != HtmlNodeType.Element)
				return null;
			return node.Name == "iframe" ? new HTMLIFrameClass(node) : new HTMLElementClass(node);
		}

		public object getAttribute(string strAttributeName, int lFlags)
		{
			HtmlAttribute attribute = node.Attributes[strAttributeName.ToLower()];
			return attribute == null ? null : HtmlEntity.DeEntitize(attribute.Value);
		}

		public void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
		{
			node.SetAttributeValue(strAttributeName.ToLower(), Convert.ToString(AttributeValue));
		}

		public string innerHTML
		{
			get { return node.InnerHtml; }
			// An emptied body holds a non-breaking space, as Internet Explorer writes it.
			set { node.InnerHtml = (value == "" && node.Name == "body") ? "&nbsp;" : value; }
		}

		public string outerHTML
		{
			get { return node.OuterHtml; }
			set
			{
				HtmlDocument fragment = new HtmlDocument();
				fragment.LoadHtml(value ?? "");
				foreach (HtmlNode child in fragment.DocumentNode.ChildNodes)
					node.ParentNode.InsertBefore(child.CloneNode(true), node);
				node.Remove();
			}
		}

		/// <summary>The text, with line breaks for br and after blocks.</summary>
		public string innerText
		{
			get
			{
				StringBuilder text = new StringBuilder();
				AppendText(node, text);
				return text.ToString().Trim();
			}
			set { node.InnerHtml = HtmlDocument.HtmlEncode(value ?? "").Replace("\r\n", "<br>"); }
		}

		private static void AppendText(HtmlNode n, StringBuilder text)
		{
			if (n.NodeType == HtmlNodeType.Text)
			{
				text.Append(Regex.Replace(HtmlEntity.DeEntitize(n.InnerText), @"\s+", " "));
				return;
			}
			switch (n.Name)
			{
				case "br":
					text.Append("\r\n");
					return;
				case "head": case "script": case "style": case "title": case "#comment":
					return;
			}
			foreach (HtmlNode child in n.ChildNodes)
				AppendText(child, text);
			if (Regex.IsMatch(n.Name, "^(p|div|tr|li|h[1-6]|table|ul|ol)$") && text.Length > 0 && !text.ToString().EndsWith("\r\n"))
				text.Append("\r\n");
		}

		/// <summary>
		/// Null here for an element without an id; MSHTML's id property gives an empty string.
		/// </summary>
		public string id
		{
			get { return node.GetAttributeValue("id", null); }
		}

		/// <summary>
		/// The lower-case HtmlAgilityPack name, such as "div"; MSHTML gives HTML tag names in upper
		/// case.
		/// </summary>
		public string tagName
		{
			get { return node.Name; }
		}

		public IHTMLElement parentElement
		{
			get { return Wrap(node.ParentNode); }
		}

		public object all
		{
			get { return new ElementCollection(node.Descendants()); }
		}

		public IHTMLStyle style
		{
			get { return this; }
		}

		public string src
		{
			get { return (string)getAttribute("src", 2); }
			set { setAttribute("src", value, 0); }
		}

		/// <summary>Sets one CSS property of the style attribute; an empty value removes it.</summary>
		private void SetStyle(string name, string value)
		{
			string rest = Regex.Replace(node.GetAttributeValue("style", ""), @"(^|;)\s*" + name + @"\s*:[^;]*", "", RegexOptions.IgnoreCase).Trim(' ', ';');
			if (!string.IsNullOrEmpty(value))
				rest = (rest == "" ? "" : rest + "; ") + name + ": " + value;
			if (rest == "")
				node.Attributes.Remove("style");
			else
				node.SetAttributeValue("style", rest);
		}

		string IHTMLStyle.width { set { SetStyle("width", value); } }
		string IHTMLStyle.height { set { SetStyle("height", value); } }
		string IHTMLStyle.backgroundColor { set { SetStyle("background-color", value); } }
		string IHTMLStyle.fontWeight { set { SetStyle("font-weight", value); } }
		string IHTMLStyle.borderColor { set { SetStyle("border-color", value); } }
		string IHTMLStyle.borderStyle { set { SetStyle("border-style", value); } }
		string IHTMLStyle.color { set { SetStyle("color", value); } }
	}

	public class HTMLIFrameClass : HTMLElementClass
	{
		internal HTMLIFrameClass(HtmlNode node) : base(node)
		{
		}
	}

	internal class ElementCollection : IHTMLElementCollection
	{
		private readonly ArrayList elements = new ArrayList();

		internal ElementCollection(System.Collections.Generic.IEnumerable<HtmlNode> nodes)
		{
			foreach (HtmlNode n in nodes)
			{
				HTMLElementClass element = HTMLElementClass.Wrap(n);
				if (element != null)
					elements.Add(element);
			}
		}

		public object tags(object tagName)
		{
			ElementCollection result = new ElementCollection(new HtmlNode[0]);
			foreach (HTMLElementClass element in elements)
			{
				if (string.Compare(element.tagName, tagName.ToString(), true) == 0)
					result.elements.Add(element);
			}
			return result;
		}

		/// <summary>
		/// This stub ignores name and takes index as the position; in MSHTML an integer name is
		/// itself the position, and a string name selects elements by id or name, with index then
		/// picking among them.
		/// </summary>
		public object item(object name, object index)
		{
			return elements[Convert.ToInt32(index)];
		}

		public IEnumerator GetEnumerator()
		{
			return elements.GetEnumerator();
		}
	}
}
