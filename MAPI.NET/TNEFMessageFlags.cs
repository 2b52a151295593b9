/*
 * Single-byte message status values; each named value other than fmsNull sets one distinct bit.
 */
namespace MAPI.NET
{
    public enum TNEFMessageFlags : byte
    {
        fmsNull = 0x00,
        fmsModified = 0x01,
        fmsLocal = 0x02,
        fmsSubmitted = 0x04,
        fmsRead = 0x20,
        fmsHasAttach = 0x80
    }
}
