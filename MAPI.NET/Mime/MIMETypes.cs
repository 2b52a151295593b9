namespace MAPI.NET.Mime
{
	/// <summary>
	/// Maps file extensions to MIME content types.
	/// </summary>
	public class MIMETypes
	{
		/// <summary>
		/// The content type for an extension such as ".gif"; application/octet-stream when it
		/// is unknown.
		/// </summary>
		public static string GetContentType(string extension)
		{
			return System.Web.MimeMapping.GetMimeMapping("file" + extension);
		}
	}
}
