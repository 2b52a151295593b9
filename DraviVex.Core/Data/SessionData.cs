using System;
using System.Collections;

namespace DraviVex.Core.Data
{
	/// <summary>
	/// Contains lists of persistent information that are matched to the contents of an email message
	/// </summary>
	[Serializable]
	public sealed class SessionData
	{
		#region Public Fields

		/// <summary>
		/// Collection of templates used for transforming email messages
		/// </summary>
		public Hashtable	templates		= new Hashtable();

		/// <summary>
		/// The timestamp for the Settings.Email.CampaignTemplates file
		/// </summary>
		public string		templatesUpdated	= null;

		/// <summary>
		/// The keyword hash table
		/// </summary>
		public Hashtable	keywords		= new Hashtable();

		/// <summary>
		/// The timestamp for the keywords
		/// </summary>
		public string		keywordsUpdated	= null;

		/// <summary>
		/// The phrase hash table
		/// </summary>
		public Hashtable		sensyPhrases		= new Hashtable();

		/// <summary>
		/// The timestamp for the phrases
		/// </summary>
		public string		sensyPhrasesUpdated	= null;

		/// <summary>
		/// The email exclusion hash table
		/// </summary>
		public Hashtable	sensyExclusions		= new Hashtable();

		/// <summary>
		/// The timestamp for the email exclusions
		/// </summary>
		public string		sensyExclusionsUpdated	= null;

		/// <summary>
		/// The sender hash table
		/// </summary>
		public Hashtable		fromList			= new Hashtable();

		/// <summary>
		/// The recipient hash table
		/// </summary>
		public Hashtable		toList				= new Hashtable();

		/// <summary>
		/// The recipient exclusion list
		/// </summary>
		public ArrayList		toExcludeList		= new ArrayList();

		/// <summary>
		/// Final regular expressions built from sensyExclusions
		/// </summary>
		internal string			sensyRegex			= null;

		/// <summary>
		/// The combined sensyPhrases and sensyExclusions clauses
		/// </summary>
		internal ArrayList		sensyExclusionList	= new ArrayList();

		/// <summary>
		/// Grouped regular expressions built from keywords
		/// </summary>
		[NonSerialized]
		internal Hashtable		keywordsRegex		= new Hashtable();

		/// <summary>
		///Post-grouped regular expressions built from keywords
		/// </summary>
		internal Hashtable		keywordWords		= new Hashtable();

		/// <summary>
		/// Hashtable indicating usage level of each keyword
		/// </summary>
		public Hashtable		keywordUsage		= new Hashtable();

		#endregion
	}
}
