namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// A plug-in service the server starts; it hands its own listeners to the server.
    /// </summary>
    public interface IGameTalkService
    {
        void Start();
        void RegisterAddListenerDelegate(AddListenerDelegate addListenerDelegate);
        void RegisterGetAllListenersDelegate(GetAllListenersDelegate getAllListenersDelegate);
    }
}
