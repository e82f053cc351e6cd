namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// What a ServerEventArgs tells the server about one of its listeners.
    /// </summary>
    public enum ServerEventType
    {
        DataChannelData,                // A listener received a message to route (MessageEventArgs).
        RegisterClientToAllChannels,    // A registered target takes every channel; Param is its lower case name.
        TargetNameReceived,             // A listener announced its name; Param is sendTargetTheirName.
    }
}
