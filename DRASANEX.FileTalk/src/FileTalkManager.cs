using System;
using System.Collections.Generic;
using System.Threading;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.FileTalkMessages;

namespace DRASANEX.FileTalk
{
    /// <summary>
    /// Returns the ClientContext of a GameTalk target, making it the first time.
    /// </summary>
    public delegate ClientContext GetClientContextDelegate(string target);

    /// <summary>
    /// Answers the FileTalk requests of every GameTalk client: each message on the FileTalk
    /// channels goes to the ClientContext of its sender, which runs on its own thread.
    /// </summary>
    public class FileTalkManager
    {
        private static FileTalkManager                      sInstance           = null;
        private static object                               sInstanceLock       = new object();

        private GameTalkInstance                            mGameTalkInstance   = null;
        private GameTalkInstance.MessageReceivedDelegate    mMessageHandler     = null;
        private Dictionary<string, ClientContext>           mClientContexts     = new Dictionary<string, ClientContext>();

        public static FileTalkManager Instance
        {
            get
            {
                lock(sInstanceLock)
                {
                    if(sInstance == null)
                        sInstance = new FileTalkManager();
                    return sInstance;
                }
            }
        }

        public void Initialize(GameTalkInstance gameTalkInstance)
        {
            mGameTalkInstance   = gameTalkInstance;
            mMessageHandler     = new GameTalkInstance.MessageReceivedDelegate(MessageReceived);
            mGameTalkInstance.RegisterMessageHandler(mMessageHandler, FileTalkMessage.sFileTalkChannelPrefix);    // "FileTalk" and the channels below it
        }

        /// <summary>
        /// Tells the FileTalk server to hold fileRoot as the tentative file root of client, which
        /// takes it once it sends AcceptTentativeFileRoot.
        /// </summary>
        public void SetFileRootForClient(string client, string fileRoot)
        {
            GameTalkMessage message = new GameTalkMessage(FileTalkMessage.sFileTalkConfigChannel);
            message.AddKeyContentAsBinary("", ClientContext.GetEnumIndexBytes((int)FileTalkMessage.MessageID.SetTentativeFileRoot, true));    // big-endian: a ClientContext's endianness until an InitMessage
            message.AddKeyContentAsString("FileRoot", fileRoot);
            message.AddKeyContentAsString(client, "");
            mGameTalkInstance.Send(FileTalkMessage.sFileTalkServerID, message);
        }

        public void ReleaseInstance()
        {
            if(mGameTalkInstance != null && mMessageHandler != null)
                mGameTalkInstance.UnregisterMessageHandler(mMessageHandler);

            lock(mClientContexts)
            {
                foreach(ClientContext clientContext in mClientContexts.Values)
                {
                    clientContext.Stop();
                    clientContext.DeregisterAndClear();
                }
                mClientContexts.Clear();
            }

            lock(sInstanceLock)
            {
                if(sInstance == this)
                    sInstance = null;
            }
        }

        private ClientContext GetClientContext(string target)
        {
            lock(mClientContexts)
            {
                ClientContext clientContext = null;
                if(!mClientContexts.TryGetValue(target, out clientContext))
                {
                    clientContext = new ClientContext(target, new GetClientContextDelegate(GetClientContext));
                    mClientContexts.Add(target, clientContext);

                    Thread thread = new Thread(new ThreadStart(clientContext.Start));
                    thread.Name = "FileTalk ClientContext " + target;
                    thread.IsBackground = true;
                    thread.Start();
                }
                return clientContext;
            }
        }

        private void MessageReceived(GameTalkMessage message)
        {
            if(message.Sender == null)
                return;

            GetClientContext(message.Sender).AddMessageToQueue(message);
        }
    }
}
