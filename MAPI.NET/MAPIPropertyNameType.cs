/*
 * Distinguishes MAPI named properties identified by numeric ID (0) from those identified by string
 * name (1).
 */
namespace MAPI.NET
{
    public enum MAPIPropertyNameType
    {
        MNID_ID = 0,
        MNID_STRING
    }
}
