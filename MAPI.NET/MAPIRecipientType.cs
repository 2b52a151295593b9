/*
 * Recipient types stored as uint: originator, To, Cc and Bcc take 0 to 3, plus two single high-bit
 * values.
 */
namespace MAPI.NET
{
    public enum MAPIRecipientType : uint
    {
        MAPI_ORIG = 0,
        MAPI_TO,
        MAPI_CC,
        MAPI_BCC,
        MAPI_P1     = 0X10000000,
        /// <summary>
        /// 0x80000000 does not fit in int, so the enum's base type is uint.
        /// </summary>
        MAPI_SUBMITTED = 0X80000000
    }
}
