namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// What a LoggingEventArgs asks the loggers to write; Param is the text of the line.
    /// </summary>
    public enum LoggingEventType
    {
        ClearLog,
        LogConnection,
        LogConnectionName,
        LogDisconnection,
        LogMessageReceived,
        LogMessageSent,
        LogComment,
        LogHiddenMessage,
        LogStartProcess,
        LogConfiguration,
    }
}
