using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Policy;
using System.IO;

namespace DraviVex.Core.Data
{
	/// <summary>
	/// Encapsulates an email template for a campaign
	/// </summary>
	[Serializable]
	public sealed class MessageTemplate : MarshalByRefObject
	{
		#region Private Properties

		[NonSerialized]
		private XmlDocument xslTemplate = null;
		/// <summary>
		/// The compiled transform is not serialized; the getter rebuilds it from xslXml on first
		/// use.
		/// </summary>
		[NonSerialized]
		private XslTransform xslTransform = null;
		private string campaignID = null;
		private string textFooter = null;
		private string textHeader = null;
		private bool embedImages = false;
		/// <summary>
		/// Serialized XSL text that backs both XslTemplate and XslTransform.
		/// </summary>
		private string xslXml = null;
		private string companyID = null;

		#endregion

		#region Public Properties

		/// <summary>
		/// 'campaignID' attribute of the &lt;campaign&gt; element for this template
		/// </summary>
		public string CampaignID
		{
			get
			{
				return campaignID;
			}

			set
			{
				campaignID = value;
			}
		}

		/// <summary>
		/// XSL transformation for the HTML message
		/// </summary>
		public XmlDocument XslTemplate
		{
			get
			{
				// Built lazily from the serialized XSL text, since the parsed document is not
				// serialized and is null after deserialization or remoting.
				if (xslTemplate == null && xslXml != null)
				{
					xslTemplate = new XmlDocument();
					xslTemplate.LoadXml(xslXml);
				}

				return xslTemplate;
			}

			set
			{
				xslTemplate = value;
				// Keeps the XSL text in step with the document so it survives serialization; a
				// null value throws here.
				xslXml = value.OuterXml;
				// The compiled transform is built anew from the new text on its next use.
				xslTransform = null;
			}
		}


		/// <summary>
		/// Get text for the header portion of the text message
		/// </summary>
		public string TextHeader
		{
			get
			{
				return textHeader;
			}

			set
			{
				textHeader = value;
			}
		}

		/// <summary>
		/// Get text for the footer portion of the text message
		/// </summary>
		public string TextFooter
		{
			get
			{
				return textFooter;
			}

			set
			{
				textFooter = value;
			}
		}

		/// <summary>
		/// Get whether images should be embedded in the outgoing message
		/// </summary>
		public bool EmbedImages
		{
			get
			{
				return embedImages;
			}

			set
			{
				embedImages = value;
			}
		}

		/// <summary>
		/// The company ID assigned to this campaign
		/// </summary>
		public string CompanyID
		{
			get
			{
				return companyID;
			}

			set
			{
				companyID = value;
			}
		}


		/// <summary>
		/// The XSLT representation of the XSL template
		/// </summary>
		public XslTransform XslTransform 
		{
			get 
			{
				if (xslTransform == null && xslXml != null) {
					StringReader stringReader = new StringReader ( xslXml);
					XPathDocument xpathDoc = new XPathDocument(stringReader);
					xslTransform = new XslTransform();
					// Null resolver and evidence load the stylesheet without resolving external
					// imports or includes.
					xslTransform.Load(xpathDoc,null,null);
				}
				return xslTransform;
			}
			set 
			{
				// Setting the transform directly leaves xslXml unchanged, so the two can disagree.
				xslTransform = value;
			}}
		#endregion
	}
}
