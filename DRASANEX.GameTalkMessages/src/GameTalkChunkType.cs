namespace DRASANEX.GameTalkMessages
{
    /// <summary>
    /// Chunk types that travel after the keys of a GameTalkMessage.
    /// </summary>
    public static class GameTalkChunkType
    {
        /// <summary>
        /// The chunk holding a synchronous message's id (InternalType.SynchroId).
        /// </summary>
        public const uint SYNCRONIZED_MESSAGE_RESULT = (uint)GameTalkMessage.InternalType.SynchroId;
    }
}
