/*
 * Holds the values that sit in the low 16 bits of a TNEF attribute's 32-bit tag. TNEFAttribute
 * picks how to decode data by attMAPIProps, attAttachment and attRecipTable, and TNEFMessage
 * starts a new attachment at attAttachRenddata.
 */
namespace MAPI.NET
{
    /// <summary>
    /// TNEF attribute IDs: the low word of an attribute's ID field; the high word is its
    /// AttributeType.
    /// </summary>
    public enum AttributeID
    {
        attOwner = 0x0000,
        attSentFor = 0x0001,
        attDelegate = 0x0002,
        attDateStart = 0x0006,
        attDateEnd = 0x0007,
        attAidOwner = 0x0008,
        attRequestRes = 0x0009,
        attOriginalMessageClass = 0x0600,
        attFrom = 0x8000,
        attSubject = 0x8004,
        attDateSent = 0x8005,
        attDateRecd = 0x8006,
        attMessageStatus = 0x8007,
        attMessageClass = 0x8008,
        attMessageID = 0x8009,
        attParentID = 0x800A,
        attConversationID = 0x800B,
        attBody = 0x800C,
        attPriority = 0x800D,
        attAttachData = 0x800F,
        attAttachTitle = 0x8010,
        attAttachMetaFile = 0x8011,
        attAttachCreateDate = 0x8012,
        attAttachModifyDate = 0x8013,
        attDateModified = 0x8020,
        attAttachTransportFilename = 0x9001,
        /// <summary>
        /// Reading a TNEF stream, TNEFMessage opens a new attachment group at each attribute with
        /// this ID.
        /// </summary>
        attAttachRenddata = 0x9002,
        /// <summary>
        /// Its data is parsed into a MAPIProperties block, the same as attAttachment.
        /// </summary>
        attMAPIProps = 0x9003,
        /// <summary>
        /// Decoded as a 4-byte row count followed by that many MAPIProperties rows.
        /// </summary>
        attRecipTable = 0x9004,
        attAttachment = 0x9005,
        attTnefVersion = 0x9006,
        attOemCodepage = 0x9007
    }
}
