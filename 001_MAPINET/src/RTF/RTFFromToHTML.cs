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
			
		}
		private void ConvertHTML()
		{
			
		}
		
	}

}
