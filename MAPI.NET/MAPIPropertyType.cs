namespace MAPI.NET
{
    /// <summary>
    /// MAPI property types, as the property tag's low word holds them.
    /// </summary>
    public enum MAPIPropertyType
    {
        PT_UNSPECIFIED = 0x0000,
        PT_NULL = 0x0001,
        PT_SHORT = 0x0002,
        PT_INT = 0x0003,
        PT_FLOAT = 0x0004,
        PT_DOUBLE = 0x0005,
        PT_CURRENCY = 0x0006,
        PT_APPTIME = 0x0007,
        PT_ERROR = 0x000A,
        PT_BOOLEAN = 0x000B,
        PT_OBJECT = 0x000D,
        PT_LONGLONG = 0x0014,
        PT_STRING = 0x001E,
        PT_UNICODE_STRING = 0x001F,
        PT_SYSTIME = 0x0040,
        PT_CLSID = 0x0048,
        PT_BINARY = 0x0102,
        /// <summary>
        /// OR-ed onto a base type for a multi-valued property.
        /// </summary>
        MV_FLAG = 0x1000
    }
}
