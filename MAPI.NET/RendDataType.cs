/*
 * Attachment data type codes numbered from atypNull (0) to atypMax (4).
 */
namespace MAPI.NET
{
    public enum RendDataType
    {
        /// <summary>
        /// MAC_BINARY and atypFile share the value 1, so ToString on 1 may return either name.
        /// </summary>
        MAC_BINARY = 0x0001,
        atypNull = 0x0000,
        atypFile = 0x0001,
        atypOle = 0x0002,
        atypPicture = 0x0003,
        atypMax = 0x0004
    }
}
