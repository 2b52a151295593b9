namespace MAPI.NET
{
    /// <summary>
    /// The level byte that starts each TNEF attribute.
    /// </summary>
    public enum AttributeLevel : byte
    {
        LVL_MESSAGE = 0x01,
        LVL_ATTACHMENT = 0x02
    }
}
