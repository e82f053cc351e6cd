namespace DRASANEX.GameTalkMessages
{
    /// <summary>
    /// Ordered from least to most output. INVALID (0) is the default value of an unset field.
    /// </summary>
    public enum LoggingLevel
    {
        INVALID = 0,        // No message sent yet...
        NO_LOGGING,         // No logging at all, this is used for optimization
        NO_MESSAGE_LOGGING, // Send meta data when messages are translated
        META_DATA,          // Send meta data when receiving messages
        FULL_LOGGING        // Send full logging including the byte buffers when translating messages
    }
}
