/*
 * Lists the transfer encodings a MIME part can declare for its body.
 */
namespace MAPI.NET.Mime
{
    public enum ContentTransferEncoding
    {
        Base64,
        Binary,
        QuotedPrintable,
        EightBit,
        SevenBit
    }
}
