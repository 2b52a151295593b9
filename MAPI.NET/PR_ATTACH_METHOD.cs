/*
 * Values describing how an attachment's data is held: by value, by reference, as an embedded
 * message, or as OLE.
 */
namespace MAPI.NET
{
    /// <summary>
    /// The PR_ATTACH_METHOD property constants
    /// </summary>
    public enum PR_ATTACH_METHOD
    {
        /// <summary>
        /// Written as 00000000, a decimal literal, but the value is still zero.
        /// </summary>
        NO_ATTACHMENT           = 00000000,
        ATTACH_BY_VALUE         = 0x00000001,
        ATTACH_BY_REFERENCE     = 0x00000002,
        ATTACH_BY_REF_RESOLVE   = 0x00000003,
        ATTACH_BY_REF_ONLY      = 0x00000004,
        ATTACH_EMBEDDED_MSG     = 0x00000005,
        ATTACH_OLE              = 0x00000006
    }
}
