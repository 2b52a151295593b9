/*
 * Kinds of message body: HTML, plain text, RTF or multipart.
 */
namespace MAPI.NET.Mime
{
    public enum MessageType
    {
        HTML,
        Text,
        RTF,
        Multipart
    }
}
