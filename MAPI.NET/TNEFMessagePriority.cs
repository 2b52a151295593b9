/*
 * Byte-sized priority codes in which a smaller number means higher priority: high is 1, low is 3.
 */
namespace MAPI.NET
{
    public enum TNEFMessagePriority : byte
    {
        prioLow = 0x03,
        prioNorm = 0x02,
        prioHigh = 0x01
    }

}
