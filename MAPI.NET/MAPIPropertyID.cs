/*
 * Holds the values that sit in the high 16 bits of a MAPI property tag. In the code shown,
 * TNEFMessage tests for PR_BODY and PR_RTF_COMPRESSED, AddRelatedAttachment writes the PR_ATTACH_*
 * properties and PR_RENDERING_POSITION, and TNEFAttachment falls back to PR_ATTACH_DATA_BIN.
 */
namespace MAPI.NET
{
    /// <summary>
    /// MAPI property IDs, as the property tag's high word holds them; IDs from 0x8000 up are
    /// named properties.
    /// </summary>
    public enum MAPIPropertyID
    {
        PR_ALTERNATE_RECIPIENT_ALLOWED = 0x0002,
        PR_MESSAGE_CLASS = 0x001A,
        PR_ORIGINATOR_DELIVERY_REPORT_REQUESTED = 0x0023,
        PR_PRIORITY = 0x0026,
        PR_READ_RECEIPT_REQUESTED = 0x0029,
        PR_RECIPIENT_REASSIGNMENT_PROHIBITED = 0x002B,
        PR_ORIGINAL_SENSITIVITY = 0x002E,
        PR_SENSITIVITY = 0x0036,
        PR_SUBJECT = 0x0037,
        PR_CLIENT_SUBMIT_TIME = 0x0039,
        PR_SUBJECT_PREFIX = 0x003D,
        PR_CONVERSATION_TOPIC = 0x0070,
        PR_TNEF_CORRELATION_KEY = 0x007F,
        PR_SENDER_NAME = 0x0C1A,
        PR_BODY_CRC = 0x0E1C,
        PR_NORMALIZED_SUBJECT = 0x0E1D,
        /// <summary>
        /// When this property is present, TNEFMessage.IsText is true.
        /// </summary>
        PR_BODY = 0x1000,
        /// <summary>
        /// When this property is present, TNEFMessage.IsRTF is true.
        /// </summary>
        PR_RTF_COMPRESSED = 0x1009,
        PR_BODY_HTML = 0x1013,
        PR_CREATION_TIME = 0x3007,
        PR_LAST_MODIFICATION_TIME = 0x3008,
        /// <summary>
        /// TNEFAttachment.RawData reads this only when there is no attAttachData attribute.
        /// </summary>
        PR_ATTACH_DATA_BIN = 0x3701,
        PR_ATTACH_METHOD = 0x3705,
        PR_ATTACH_LONG_FILENAME = 0x3707,
        /// <summary>
        /// AddRelatedAttachment sets this to -1, which matches the 0xFFFFFFFF position it writes
        /// into attAttachRenddata.
        /// </summary>
        PR_RENDERING_POSITION = 0x370B,
        PR_ATTACH_MIME_TAG = 0x370E,
        PR_ATTACH_CONTENT_ID = 0x3712,
        PR_ATTACH_FLAGS = 0x3714
    }
}
