/*
 * Converts the Latin-1 characters from U+00A1 to U+00FF in a string into HTML decimal character
 * references such as &#233;. A static constructor fills a shared list of 95 pairs, one for each
 * character and its reference, once before the class is first used. FixEntitiesHTML then walks
 * that list in order and replaces every occurrence of each character. Characters outside that
 * range, including ASCII markup characters such as '&' and '<', pass through unchanged.
 */
using System;
using System.Collections;

namespace DraviVex.Core
{
	/// <summary>
	/// Encodes the HTML text.
	/// </summary>
	internal class HTMLEncoding
	{
		/// <summary>
		/// Each element is a two-string array. Index 0 is the character to find and index 1 is the
		/// reference that replaces it, whose number is the character's code point: ©, U+00A9 = 169,
		/// becomes &amp;#169;. The list is only read after the static constructor has filled it.
		/// </summary>
		private static ArrayList entityList;

		/// <summary>
		/// Runs once, before FixEntitiesHTML is first called, so the list is complete for every
		/// call. The entries run from code 161 to 255 in ascending order. The no-break space (160)
		/// is not among them, so it is left as is.
		/// </summary>
		static HTMLEncoding()
		{
			entityList = new ArrayList();

			entityList.Add( 
				new String[] { "¡","&#161;"});
			entityList.Add( 
				new String[] { "¢","&#162;"});
			entityList.Add( 
				new String[] { "£","&#163;"});
			entityList.Add( 
				new String[] { "¤","&#164;"});
			entityList.Add( 
				new String[] { "¥","&#165;"});
			entityList.Add( 
				new String[] { "¦","&#166;"});
			entityList.Add( 
				new String[] { "§","&#167;"});
			entityList.Add( 
				new String[] { "¨","&#168;"});
			entityList.Add( 
				new String[] { "©","&#169;"});
			entityList.Add( 
				new String[] { "ª","&#170;"});
			entityList.Add( 
				new String[] { "«","&#171;"});
			entityList.Add( 
				new String[] { "¬","&#172;"});
			entityList.Add( 
				new String[] { "\u00AD","&#173;"});
			entityList.Add( 
				new String[] { "®","&#174;"});
			entityList.Add( 
				new String[] { "¯","&#175;"});
			entityList.Add( 
				new String[] { "°","&#176;"});
			entityList.Add( 
				new String[] { "±","&#177;"});
			entityList.Add( 
				new String[] { "²","&#178;"});
			entityList.Add( 
				new String[] { "³","&#179;"});
			entityList.Add( 
				new String[] { "´","&#180;"});
			entityList.Add( 
				new String[] { "µ","&#181;"});
			entityList.Add( 
				new String[] { "¶","&#182;"});
			entityList.Add( 
				new String[] { "·","&#183;"});
			entityList.Add( 
				new String[] { "¸","&#184;"});
			entityList.Add( 
				new String[] { "¹","&#185;"});
			entityList.Add( 
				new String[] { "º","&#186;"});
			entityList.Add( 
				new String[] { "»","&#187;"});
			entityList.Add( 
				new String[] { "¼","&#188;"});
			entityList.Add( 
				new String[] { "½","&#189;"});
			entityList.Add( 
				new String[] { "¾","&#190;"});
			entityList.Add( 
				new String[] { "¿","&#191;"});
			entityList.Add( 
				new String[] { "À","&#192;"});
			entityList.Add( 
				new String[] { "Á","&#193;"});
			entityList.Add( 
				new String[] { "Â","&#194;"});
			entityList.Add( 
				new String[] { "Ã","&#195;"});
			entityList.Add( 
				new String[] { "Ä","&#196;"});
			entityList.Add( 
				new String[] { "Å","&#197;"});
			entityList.Add( 
				new String[] { "Æ","&#198;"});
			entityList.Add( 
				new String[] { "Ç","&#199;"});
			entityList.Add( 
				new String[] { "È","&#200;"});
			entityList.Add( 
				new String[] { "É","&#201;"});
			entityList.Add( 
				new String[] { "Ê","&#202;"});
			entityList.Add( 
				new String[] { "Ë","&#203;"});
			entityList.Add( 
				new String[] { "Ì","&#204;"});
			entityList.Add( 
				new String[] { "Í","&#205;"});
			entityList.Add( 
				new String[] { "Î","&#206;"});
			entityList.Add( 
				new String[] { "Ï","&#207;"});
			entityList.Add( 
				new String[] { "Ð","&#208;"});
			entityList.Add( 
				new String[] { "Ñ","&#209;"});
			entityList.Add( 
				new String[] { "Ò","&#210;"});
			entityList.Add( 
				new String[] { "Ó","&#211;"});
			entityList.Add( 
				new String[] { "Ô","&#212;"});
			entityList.Add( 
				new String[] { "Õ","&#213;"});
			entityList.Add( 
				new String[] { "Ö","&#214;"});
			entityList.Add( 
				new String[] { "×","&#215;"});
			entityList.Add( 
				new String[] { "Ø","&#216;"});
			entityList.Add( 
				new String[] { "Ù","&#217;"});
			entityList.Add( 
				new String[] { "Ú","&#218;"});
			entityList.Add( 
				new String[] { "Û","&#219;"});
			entityList.Add( 
				new String[] { "Ü","&#220;"});
			entityList.Add( 
				new String[] { "Ý","&#221;"});
			entityList.Add( 
				new String[] { "Þ","&#222;"});
			entityList.Add( 
				new String[] { "ß","&#223;"});
			entityList.Add( 
				new String[] { "à","&#224;"});
			entityList.Add( 
				new String[] { "á","&#225;"});
			entityList.Add( 
				new String[] { "â","&#226;"});
			entityList.Add( 
				new String[] { "ã","&#227;"});
			entityList.Add( 
				new String[] { "ä","&#228;"});
			entityList.Add( 
				new String[] { "å","&#229;"});
			entityList.Add( 
				new String[] { "æ","&#230;"});
			entityList.Add( 
				new String[] { "ç","&#231;"});
			entityList.Add( 
				new String[] { "è","&#232;"});
			entityList.Add( 
				new String[] { "é","&#233;"});
			entityList.Add( 
				new String[] { "ê","&#234;"});
			entityList.Add( 
				new String[] { "ë","&#235;"});
			entityList.Add( 
				new String[] { "ì","&#236;"});
			entityList.Add( 
				new String[] { "í","&#237;"});
			entityList.Add( 
				new String[] { "î","&#238;"});
			entityList.Add( 
				new String[] { "ï","&#239;"});
			entityList.Add( 
				new String[] { "ð","&#240;"});
			entityList.Add( 
				new String[] { "ñ","&#241;"});
			entityList.Add( 
				new String[] { "ò","&#242;"});
			entityList.Add( 
				new String[] { "ó","&#243;"});
			entityList.Add( 
				new String[] { "ô","&#244;"});
			entityList.Add( 
				new String[] { "õ","&#245;"});
			entityList.Add( 
				new String[] { "ö","&#246;"});
			entityList.Add( 
				new String[] { "÷","&#247;"});
			entityList.Add( 
				new String[] { "ø","&#248;"});
			entityList.Add( 
				new String[] { "ù","&#249;"});
			entityList.Add( 
				new String[] { "ú","&#250;"});
			entityList.Add( 
				new String[] { "û","&#251;"});
			entityList.Add( 
				new String[] { "ü","&#252;"});
			entityList.Add( 
				new String[] { "ý","&#253;"});
			entityList.Add( 
				new String[] { "þ","&#254;"});
			entityList.Add( 
				new String[] { "ÿ","&#255;"});
		}

		/// <summary>
		/// Fixes the HTML entities.
		/// </summary>
		/// <param name="html">The HTML.</param>
		/// <returns>Encoded text.</returns>
		public static string FixEntitiesHTML(string html)
		{
			// Strings are immutable, so each Replace returns a new string and the caller's html is
			// left untouched. A null html throws NullReferenceException at the first Replace, and
			// an empty string comes back empty.
			string realhtml = html;

			// Order does not matter here. Every replacement is plain ASCII ('&', '#', digits,
			// ';'), and none of those characters is in the list, so no later pass can alter an
			// earlier result. For example, "café ©" becomes "caf&#233; &#169;". The string is
			// scanned once per entry, 95 passes in all.
			foreach(string[] entities in entityList )
			{
				realhtml = realhtml.Replace( entities[0], entities[1] );
			}

			return realhtml;
		}
	}
}
