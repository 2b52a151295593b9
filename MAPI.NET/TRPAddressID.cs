/*
 * Address identifier kinds numbered in sequence from 0; only trpidNull has an explicit value.
 */
namespace MAPI.NET
{
    public enum TRPAddressID : int
    {
        trpidNull = 0,
        trpidUnresolved,
        trpidResolvedNSID,
        trpidResolvedAddress,
        trpidOneOff,
        trpidGroupNSID,
        trpidOffline,
        trpidIgnore,
        trpidClassEntry,
        /// <summary>
        /// Implicitly 9, the last value in the sequence.
        /// </summary>
        trpidResolvedGroupAddress
    }
}
