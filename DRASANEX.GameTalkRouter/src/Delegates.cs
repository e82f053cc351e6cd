/*
 * Delegate signatures for server and logging event handlers, and for adding or listing the
 * server's listeners.
 */
namespace DRASANEX.GameTalkRouter
{
    public delegate void ServerEventHandler(object sender, ServerEventArgs e);

    public delegate void LoggingEventHandler(object sender, LoggingEventArgs e);

    public delegate void AddListenerDelegate(Listener listener);

    public delegate Listener[] GetAllListenersDelegate();
}
