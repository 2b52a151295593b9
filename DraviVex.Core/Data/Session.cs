using System;

namespace DraviVex.Core.Data
{
	/// <summary>
	/// Represents the in-memory data for a campaign session
	/// </summary>
	[Serializable]
	public sealed class Session
	{
		/// <summary>
		/// The most recent time on which the session data was refreshed
		/// </summary>
		public DateTime			lastUpdated		= DateTime.MinValue;

		/// <summary>
		/// The session data
		/// </summary>
		public SessionData		sessionData		= new SessionData();

		/// <summary>
		/// The session report
		/// </summary>
		public SessionReport	sessionReport	= default(SessionReport);
	}
}
