/*
 * Contract for a content transfer encoding with a Name; it converts bytes or strings in both
 * directions.
 */
namespace MAPI.NET.Mime.ContentEncodings
{
    public interface IContentEncoding
    {
        string Name { get; }
        byte[] Decode(byte[] encodedBuffer);
        byte[] Encode(byte[] decodedBuffer);
        string Decode(string encodedString);
        string Encode(string decodedString);
        /// <summary>
        /// Produces the encoded form of a body from either text or raw bytes.
        /// </summary>
        string GetEncodedBody(string unencodedString);
        string GetEncodedBody(byte[] unencodedBuffer);
    }
}
