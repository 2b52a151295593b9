/*
 * Wraps each operation of a SOAP web service in a typed method that hands the operation name and
 * its arguments, in declared order, to SoapHttpClientProtocol.Invoke, then casts what comes back.
 * Every method posts to the one Url given to the constructor. All but Update send a company and
 * password pair. The "Updated" methods take a since string and answer with a bool, and the list
 * methods return object arrays.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace DraviVex.Core.Data
{
	/// <summary>
	/// SOAP client of the campaign data web service (the DataWS setting, DataTransfer.asmx).
	/// </summary>
	[WebServiceBinding(Name = "DataTransferSoap", Namespace = WebDataConnection.Namespace)]
	[DesignerCategory("code")]
	public class WebDataConnection : SoapHttpClientProtocol
	{
		/// <summary>
		/// Each SOAPAction is this namespace followed by the operation name, and request and
		/// response elements are qualified by it, so it has to match the namespace the service
		/// declares.
		/// </summary>
		public const string Namespace = "http://tempuri.org/";

		public WebDataConnection(string url)
		{
			// Every Invoke call below posts to this endpoint, and nothing else in the class
			// changes it.
			Url = url;
		}

		[SoapDocumentMethod(Namespace + "ServerDateTime", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public string ServerDateTime(string company, string password)
		{
			// Invoke returns the response's values as an object array, and index 0 is the
			// operation's return value; if the service returns another type, the cast throws
			// InvalidCastException.
			return (string)Invoke("ServerDateTime", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "KeywordList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] KeywordList(string company, string password)
		{
			return (object[])Invoke("KeywordList", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "KeywordsUpdated", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool KeywordsUpdated(string company, string password, string since)
		{
			// The since value goes over the wire as a plain string, so its format must be one the
			// service parses; this class neither checks nor converts it.
			return (bool)Invoke("KeywordsUpdated", new object[] { company, password, since })[0];
		}

		[SoapDocumentMethod(Namespace + "SensyPhrasesList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] SensyPhrasesList(string company, string password)
		{
			return (object[])Invoke("SensyPhrasesList", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "SensyAdminList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] SensyAdminList(string company, string password, string phraseID)
		{
			return (object[])Invoke("SensyAdminList", new object[] { company, password, phraseID })[0];
		}

		[SoapDocumentMethod(Namespace + "SensyCheckPhrasesUpdated", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool SensyCheckPhrasesUpdated(string company, string password, string since)
		{
			return (bool)Invoke("SensyCheckPhrasesUpdated", new object[] { company, password, since })[0];
		}

		[SoapDocumentMethod(Namespace + "SensyExclusionList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] SensyExclusionList(string company, string password)
		{
			return (object[])Invoke("SensyExclusionList", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "SensyCheckExclusionsUpdated", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool SensyCheckExclusionsUpdated(string company, string password, string since)
		{
			return (bool)Invoke("SensyCheckExclusionsUpdated", new object[] { company, password, since })[0];
		}

		[SoapDocumentMethod(Namespace + "MailReceiverExcludeList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] MailReceiverExcludeList(string company, string password)
		{
			return (object[])Invoke("MailReceiverExcludeList", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "TemplateList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] TemplateList(string company, string password)
		{
			return (object[])Invoke("TemplateList", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "CampaignsUpdated", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool CampaignsUpdated(string company, string password, string since)
		{
			return (bool)Invoke("CampaignsUpdated", new object[] { company, password, since })[0];
		}

		[SoapDocumentMethod(Namespace + "MailSenderAddressList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] MailSenderAddressList(string company, string password, string campaignID)
		{
			return (object[])Invoke("MailSenderAddressList", new object[] { company, password, campaignID })[0];
		}

		[SoapDocumentMethod(Namespace + "MailReceiverAddressList", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public object[] MailReceiverAddressList(string company, string password, string campaignID)
		{
			return (object[])Invoke("MailReceiverAddressList", new object[] { company, password, campaignID })[0];
		}

		[SoapDocumentMethod(Namespace + "UpdateServerStatus", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public void UpdateServerStatus(string company, string password, int brandedMails, int keywordsFound, int sensyCatches, int sensyApproved, int sensyRejected, string version)
		{
			// No result is read here; a SOAP fault from the service still surfaces as a
			// SoapException thrown by Invoke.
			Invoke("UpdateServerStatus", new object[] { company, password, brandedMails, keywordsFound, sensyCatches, sensyApproved, sensyRejected, version });
		}

		[SoapDocumentMethod(Namespace + "KeywordUsageUpdate", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public void KeywordUsageUpdate(string company, string password, object[] usage)
		{
			// Each element of usage is serialized by its runtime type, so it must be a type the
			// XML serializer can write as an untyped object.
			Invoke("KeywordUsageUpdate", new object[] { company, password, usage });
		}

		[SoapDocumentMethod(Namespace + "ForceUpdate", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool ForceUpdate(string company, string password)
		{
			return (bool)Invoke("ForceUpdate", new object[] { company, password })[0];
		}

		[SoapDocumentMethod(Namespace + "UpdateAvailable", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public bool UpdateAvailable(string company, string password, string fileName, string version)
		{
			return (bool)Invoke("UpdateAvailable", new object[] { company, password, fileName, version })[0];
		}

		/// <summary>
		/// Length bytes of an update file from offset; remainingBytes is what the file holds
		/// from offset on.
		/// </summary>
		[SoapDocumentMethod(Namespace + "Update", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public byte[] Update(string fileName, int offset, int length, out int remainingBytes)
		{
			// Unlike the other operations this one sends no company or password, only the file
			// name and the byte window.
			object[] results = Invoke("Update", new object[] { fileName, offset, length });
			// Out parameters follow the return value in the result array, so index 1 is
			// remainingBytes; reordering the SOAP parameters would shift these indexes.
			remainingBytes = (int)results[1];
			return (byte[])results[0];
		}

		[SoapDocumentMethod(Namespace + "UpdateError", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
		public void UpdateError(string company, string password, string error)
		{
			// Sends the error text to the service and expects nothing back.
			Invoke("UpdateError", new object[] { company, password, error });
		}
	}
}
