namespace OmniaWCMService
{
    /// <summary>
    /// Offsets and message ids of the packets exchanged with SGM: byte 0 message id, 1-4 the
    /// client's address, 5-6 its port, 7 size, 12-17 timestamp, data from 18.
    /// </summary>
    public enum CommPacketOffsets
    {
        /// <summary>Offset of the message id.</summary>
        MSG_ID = 0,
        /// <summary>Message id of an SGM event (log) packet.</summary>
        LOG_MSG_ID = 0x03,
        /// <summary>Message id of a signal-group data packet.</summary>
        SIGNAL_GROUP_ID = 0x02,
        /// <summary>Offset of an event's id (4 bytes, little-endian).</summary>
        EVENT_ID = 18,
        /// <summary>Offset of an event's title length.</summary>
        EVENT_TITLE_LENGHT = 22,
        /// <summary>Offset of an event's description length.</summary>
        EVENT_DESC_LENGHT = 23,
        /// <summary>Offset of an event's title, followed by its description.</summary>
        EVENT_TITLE = 24,
        /// <summary>Offset of the signal-group data: count, then the states.</summary>
        SIGNAL_GROUP_DATA = 22
    }
}
