using System;

namespace DraviVex.Core.Data
{
	/// <summary>Report for a session</summary>
	[Serializable]
	public struct SessionReport
	{
		/// <summary>Number of branded emails</summary>
		public int brandedMails;

		/// <summary>Number of keywords found</summary>
		public int keywordsFound;

		/// <summary>Emails caught by sensy</summary>
		public int sensyCatches;

		/// <summary>Emails approved by sensy</summary>
		public int sensyApproved;

		/// <summary>Emails rejected by sensy</summary>
		public int sensyRejected;
	}
}
