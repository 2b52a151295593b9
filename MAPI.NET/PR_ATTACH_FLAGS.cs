/*
 * Attachment flag values; each non-default value is a distinct bit, so they can be combined.
 */
namespace MAPI.NET
{
    public enum PR_ATTACH_FLAGS
    {
        DEFAULT                = 0,
        ATT_INVISIBLE_IN_HTML  = 0x00000001,
        ATT_INVISIBLE_IN_RTF   = 0x00000002,
        MHTML_REF              = 0x00000004
    }
}
