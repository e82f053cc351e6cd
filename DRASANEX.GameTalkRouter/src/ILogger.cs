using System;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// A logger registers itself with ServerEventManager when built and writes each logging event.
    /// </summary>
    internal interface ILogger : IDisposable
    {
        void ServerEventReceiver(Object sender, LoggingEventArgs e);
    }
}
