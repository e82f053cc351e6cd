/*
 * Connects a client to a message server, installs the server and a viewer on this PC when asked,
 * and exchanges framed messages with it. Every constructor records settings in mGameTalkConfig and
 * then calls an Initialize overload. Those overloads chain down to Initialize(string), which
 * resolves the address, may install the server, connects, and then announces the target name and
 * registers two internal channel handlers. Incoming buffers reach MessageReceived, which hands
 * each message to every handler whose channel filter matches. SendSynchronousMessage builds
 * request/reply on top of this by renaming channels, tagging messages with an id and polling
 * mSynchronousResponseGtms until the receive side stores the reply. The DEBUG and TRACE defines
 * keep the Debug and Trace calls in every build.
 */
#define DEBUG
#define TRACE

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalk
{
    // Defines the IGameTalkInstance interface, plus its required datastructures
    #region IGameTalkInstance

    public interface IGameTalkInstance
    {
        /// <summary>
        /// Each overload fixes a different subset of the settings; in GameTalkInstance they chain
        /// into the single-name overload, so each one only records its own extra arguments before
        /// passing control on.
        /// </summary>
        void Initialize(string clientName);
        void Initialize(string clientName, bool startServerAsApp);
        void Initialize(string clientName, string serverName);
        void Initialize(string clientName, string serverName, int port);
        void Initialize(string clientName, string serverName, string platform);
        void Initialize(string clientName, string serverName, string platform, bool isService);
        void Initialize(string clientName, string serverName, string platform, bool isService, bool startServerAsApp);
        void Initialize(string clientName, string serverName, string platform, bool isService, int port);
    }
    #endregion

    /// <summary>
    /// Owns at most one Connection at a time. Connect creates it and replaces it when it is found
    /// disconnected, and Shutdown sets it back to null. The same object also serves as the lock
    /// that serialises sends and reconnects.
    /// </summary>
    public class GameTalkInstance : IGameTalkInstance
    {
        #region Delegates
        /// <summary>
        /// Called by MessageReceived once for each matching registration; an exception thrown by
        /// the handler is caught and traced, so it does not stop the other handlers.
        /// </summary>
        public delegate void MessageReceivedDelegate(GameTalkMessage message);
        /// <summary>
        /// The first argument is the reply object, and calling its Reply sends the answer on the
        /// response channel; if no handler replies, HandleSynchronousMessages replies itself with a
        /// note in the key SynchronousGameTalkIssue.
        /// </summary>
        public delegate void SynchronousMessageReceivedDelegate(SyncReplyGameTalkMessage message, GameTalkMessage synchronousGtm);
        #endregion
 
        #region Data Members
        /// <summary>
        /// Null until the first Connect and again after Shutdown; RegisterMessageHandler, Send and
        /// Shutdown lock on it, so it must exist before those run.
        /// </summary>
        protected Connection mConnection = null;
        /// <summary>
        /// Empty means Initialize() resolves the local host name; the server-name overload fills it
        /// first so that lookup is skipped.
        /// </summary>
        private String mIPAddress = string.Empty;

        /// <summary>
        /// Set only by the Port setter; while false, Connect takes the port from Configuration, and
        /// an explicit port would otherwise be overwritten.
        /// </summary>
        protected bool mCustomPort = false;
        /// <summary>
        /// One channel filter per delegate; several delegates may share a channel, which is why
        /// UnregisterMessageHandler checks for other users before removing the filter on the
        /// server, and Reconnect resends every value.
        /// </summary>
        protected Dictionary<MessageReceivedDelegate, string> mMessageHandlers = new Dictionary<MessageReceivedDelegate, string>();
        /// <summary>
        /// Purely local: registering here sends nothing to the server, and matching is done against
        /// the channel after HandleSynchronousMessages has stripped the prefix and id.
        /// </summary>
        protected Dictionary<SynchronousMessageReceivedDelegate, string> mSynchroMessageHandlers = new Dictionary<SynchronousMessageReceivedDelegate, string>();
        /// <summary>
        /// Written by SynchronousMessageResponseHandler on the receive path and read and removed by
        /// SendSynchronousMessage on the caller's thread, hence the concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<uint, GameTalkMessage> mSynchronousResponseGtms = new ConcurrentDictionary<uint, GameTalkMessage>();
        /// <summary>
        /// Set to MessageReceived by Initialize() and handed to every new Connection, so it must be
        /// set before Connect runs.
        /// </summary>
        protected Connection.MessageReceivedDelegate mMessageCallback = null;

        // Internal unique number for synchronous callbacks
        private uint mSyncMsgUidCounter = 0;


        // Internal config class
        protected GameTalkConfig mGameTalkConfig = new GameTalkConfig();
        #endregion

        #region Internal Classes

        /// <summary>
        /// Both options only clear install flags. NoAutoGameTalkServerOrMonitorInstall clears just
        /// the server flag, but the monitor install sits inside the server branch of Initialize, so
        /// it is skipped as well.
        /// </summary>
        public enum InitializationOptions
        {
            NoAutoGameTalkServerOrMonitorInstall,
            NoAutoGameTalkMonitorInstall
        };

        /// <summary>
        /// A plain settings bag. Its defaults are localhost, port 9876, platform PC,
        /// multi-threaded, and auto-install of both server and monitor.
        /// </summary>
        public class GameTalkConfig
        {
            /// <summary>
            /// Replaced by Initialize(string) and sent to the server as the value of the initialize
            /// keyword on each connect.
            /// </summary>
            private string mTargetName = "<no name>";
            private bool mStartServerAsApp = false;
            private bool mIsService = false;
            private bool mMultiThreaded = true;
            private string mServerName = "localhost";
            /// <summary>
            /// Used only when mCustomPort is set or Configuration yields no port of zero or more;
            /// otherwise Connect overwrites it.
            /// </summary>
            private int mPortNum = 9876;
            private bool mAutoInstallGameTalkServer = true;
            private bool mAutoInstallGameTalkMonitor = true;
            private string mPlatform = "PC";
            /// <summary>
            /// Passed to Installer.InstallServer and used nowhere else.
            /// </summary>
            private bool mInstallUsbPlugin = false;
            public string TargetName
            {
                get { return mTargetName; }
                set { mTargetName = value; }
            }

            public bool StartServerAsApp
            {
                get { return mStartServerAsApp; }
                set
                {
                    mStartServerAsApp = value;
                }
            }
            public bool IsService
            {
                get { return mIsService; }
                set
                {
                    mIsService = value;
                }
            }
            public bool MultiThreaded
            {
                get { return mMultiThreaded; }
                set 
                { 
                    mMultiThreaded = value;
                }
            }
            public string ServerName
            {
                get { return mServerName; }
                set 
                { 
                    mServerName = value;
                }
            }
            public int PortNum
            {
                get { return mPortNum; }
                set { mPortNum = value; }
            }
            public bool AutoInstallGameTalkServer
            {
                get { return mAutoInstallGameTalkServer; }
                set { mAutoInstallGameTalkServer = value; }
            }
            public bool AutoInstallGameTalkMonitor
            {
                get { return mAutoInstallGameTalkMonitor; }
                set { mAutoInstallGameTalkMonitor = value; }
            }
            public string Platform
            {
                get { return mPlatform; }
                set { mPlatform = value; }
            }
            public bool InstallUsbPlugin
            {
                get { return mInstallUsbPlugin; }
                set { mInstallUsbPlugin = value; }
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Only resolves the local address and sets the callback; it does not connect, so
        /// mConnection stays null until a named Initialize overload runs.
        /// </summary>
        public GameTalkInstance()
        {
            Initialize();
        }
        public GameTalkInstance(string clientName)
        {
            Initialize(clientName);
        }
        /// <summary>
        /// MultiThreaded must be set before Initialize, because Connect passes it to the Connection
        /// constructor.
        /// </summary>
        public GameTalkInstance(string clientName, bool startServerAsApp,
            bool multiThreaded)
        {
            mGameTalkConfig.MultiThreaded = multiThreaded;

            Initialize(clientName, startServerAsApp);
        }
        public GameTalkInstance(string clientName, bool multiThreaded)
        {
            mGameTalkConfig.MultiThreaded = multiThreaded;

            Initialize(clientName);
        }
        public GameTalkInstance(string clientName, string serverName)
        {
            Initialize(clientName, serverName);
        }
        /// <summary>
        /// Options are applied before Initialize, since the install decision is taken inside it.
        /// </summary>
        public GameTalkInstance(string clientName, string serverName, InitializationOptions initOptions)
        {
            if (initOptions == InitializationOptions.NoAutoGameTalkServerOrMonitorInstall)
                mGameTalkConfig.AutoInstallGameTalkServer = false;
            else if (initOptions == InitializationOptions.NoAutoGameTalkMonitorInstall)
                mGameTalkConfig.AutoInstallGameTalkMonitor = false;

            Initialize(clientName, serverName);
        }
        public GameTalkInstance(string clientName, string serverName, bool multiThreaded)
        {
            mGameTalkConfig.MultiThreaded = multiThreaded;

            Initialize(clientName, serverName);
        }
        /// <summary>
        /// Passes the current platform (PC unless changed) and isService false so that the port
        /// overload can be reached with a server name only.
        /// </summary>
        public GameTalkInstance(string clientName, string serverName,
            int portNum)
        {       
            Initialize(clientName, serverName, mGameTalkConfig.Platform, false, portNum);
        }
        public GameTalkInstance(string clientName, string serverName,
            string platform)
        {
            Initialize(clientName, serverName, platform);
        }
        public GameTalkInstance(string clientName, string serverName,
            string platform, bool isService)
        {
            Initialize(clientName, serverName, platform, isService);
        }
        public GameTalkInstance(string clientName, string serverName,
            string platform, bool isService, int portNum)
        {
            Initialize(clientName, serverName, platform, isService, portNum);
        }
        /// <summary>
        /// Only TargetName and ServerName are passed on; the other settings take effect because
        /// they are read from the replaced config. Since mCustomPort stays false, Connect may
        /// replace the supplied PortNum with the configured server port.
        /// </summary>
        public GameTalkInstance(GameTalkConfig gameTalkConfig)
        {
            mGameTalkConfig = gameTalkConfig;
            Initialize(mGameTalkConfig.TargetName, mGameTalkConfig.ServerName);
        }
        #endregion

        // Sets up our instance
        // IPAddress - Used to connect to the GameTalk server
        // CallBack - The callback to handle network messages
        public void Initialize()
        {
            // If no settings explicitly set the IP address of the GameTalkServer, use the local machine
            if (mIPAddress == null || mIPAddress == String.Empty)
                mIPAddress = Network.ResolveIpAddress(Dns.GetHostName());

            // Assigned here, before any Connect, so that each Connection created later dispatches
            // into MessageReceived.
            mMessageCallback = MessageReceived;
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName)
        {
            // Runs first to fill an empty address and set the callback; an address already
            // resolved by the server-name overload is kept.
            Initialize();

            mGameTalkConfig.TargetName = targetName;
            Debug.WriteLine("GameTalkInstance.Initialize: " + targetName);
            // Gates every connection retry below: without a fresh install, only one connect
            // attempt is made.
            bool installedServer = false;

            // Auto install the server for the user
            if (mGameTalkConfig.AutoInstallGameTalkServer && Network.IsLocalPcIpAddress(mIPAddress))
            {
                // Reached only with auto-install on and an address of this PC; remote servers are
                // never installed from here.
                Debug.WriteLine("GameTalkInstance.Initialize: Install Server");

                // The result also decides whether the viewer is told a server was installed and
                // whether a failed connect gets a second try.
                installedServer = Installer.Instance.InstallServer(this.StartServerAsApp, 
                    mGameTalkConfig.InstallUsbPlugin);

                // Install our monitor if not using a service and not asked to leave it out
                if (!mGameTalkConfig.IsService && mGameTalkConfig.AutoInstallGameTalkMonitor)
                {
                    Debug.WriteLine("GameTalkInstance.Initialize: an application is running GameTalk (not a service)");

                    Installer.Instance.InstallViewer(installedServer, this.StartServerAsApp);
                }
            }

            // Connect to the server
            try
            {
                // A false return or an exception both lead to at most one more attempt, and only
                // when this call installed the server. All exceptions are swallowed, so a failed
                // connection shows only through IsConnected and through Send reconnecting later.
                if (!Connect() && installedServer)         // If first connect attempt fails, attempt again
                    Connect();
            }
            catch
            {
                try
                {
                    if (installedServer)
                        Connect();
                }
                catch{}
            }
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, bool startServerAsApp)
        {
            // Set before chaining so the installer sees the flag and the registry area is switched
            // before any install.
            this.ServerIsApp = startServerAsApp;
            Initialize(targetName);
        }
        /// <summary>
        /// Lets derived classes read or preset the address; a non-empty value set before
        /// Initialize() stops the local host lookup.
        /// </summary>
        protected string IPAddress
        {
            get { return mIPAddress; }
            set { mIPAddress = value; }
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName)
        {
            // Resolving here fills mIPAddress, so Initialize() skips its local-host fallback and
            // the local-PC test uses this server's address.
            mGameTalkConfig.ServerName = serverName;
            mIPAddress = Network.ResolveIpAddress(mGameTalkConfig.ServerName);
            Initialize(targetName);
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName, int portNum)
        {
            // Goes through Port so mCustomPort is set and Connect keeps this value.
            this.Port = portNum;
            Initialize(targetName, serverName);
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName,
            string platform)
        {
            // Sent to the server as gametalk.config.platform by SendTargetName on each connect.
            mGameTalkConfig.Platform = platform;
            Initialize(targetName, serverName);
        }

        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName, string platform, bool isService)
        {
            // Read by Initialize(string): when true, the monitor is not installed.
            mGameTalkConfig.IsService = isService;
            Initialize(targetName, serverName, platform);
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName, string platform, bool isService, bool startServerAsApp)
        {
            // Sets both flags and then skips the isService overload, chaining straight to the
            // platform overload.
            this.ServerIsApp = startServerAsApp;
            mGameTalkConfig.IsService = isService;
            Initialize(targetName, serverName, platform);
        }
        // Targetname can be used to identity this instance e.g. in UniqueID
        public void Initialize(string targetName, string serverName, string platform, bool isService, int portNum)
        {
            this.Port = portNum;
            Initialize(targetName, serverName, platform, isService);
        }

        /// <summary>
        /// Write-only; any assignment, even of the default 9876, marks the port as custom.
        /// </summary>
        protected int Port
        {
            set
            {
                mGameTalkConfig.PortNum = value;
                mCustomPort = true;
            }
        }

        public bool StartServerAsApp
        {
            get { return mGameTalkConfig.StartServerAsApp; }
        }
        /// <summary>
        /// A true value also moves registry settings to the current-user area; setting false does
        /// not move them back.
        /// </summary>
        private bool ServerIsApp
        {
            set 
            {
                mGameTalkConfig.StartServerAsApp = value;
                if(mGameTalkConfig.StartServerAsApp)
                    RegistrySettings.SetRegistryKeyAreaToCurrentUser();
            }
        }

        /// <summary>
        /// False when no Connection has been created yet.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool result = false;
                if(mConnection != null)
                {
                    result = mConnection.Connected;
                }

                return result;
            }
        }
        /// <summary>
        /// Asks the server to add a channel filter; returns false when Send could not reconnect or
        /// send.
        /// </summary>
        private bool SendServerChannel(string channel)
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.AddChannelFilter.ToString(), channel);

            return Send("GameTalkServer", gtm);
        }

        /// <summary>
        /// Returns false for a delegate already registered (delegates with the same method and
        /// target compare equal) without contacting the server. Otherwise the handler is stored
        /// only when the filter message was sent.
        /// </summary>
        public bool RegisterMessageHandler(MessageReceivedDelegate callback, string channel)
        {
            bool retVal = false;
            // The connection is locked before the handlers, in the order Send and Reconnect take them.
            lock (mConnection)
            lock (mMessageHandlers)
            {
                if (!mMessageHandlers.ContainsKey(callback))
                {
                    retVal = SendServerChannel(channel);
                    if (retVal)
                        mMessageHandlers.Add(callback, channel);
                }
            }

            return retVal;
        }
        /// <summary>
        /// Returns false when the delegate was unknown or its channel is still used by another
        /// handler. For example, with two handlers on Game.Input, removing one leaves the server
        /// filter in place. Otherwise it returns the result of sending RemoveChannelFilter.
        /// </summary>
        public bool UnregisterMessageHandler(MessageReceivedDelegate callback)
        {
            string channel = null;
            lock (mMessageHandlers)
            {
                if (mMessageHandlers.TryGetValue(callback, out channel))
                    mMessageHandlers.Remove(callback);
            }
            if (channel != null)
            {
                bool found = false;
                // Taken again after the first lock was released; the scan only needs to see the
                // handlers that remain after the removal.
                lock (mMessageHandlers)
                {
                    foreach (string str in mMessageHandlers.Values)
                        if (str == channel)
                        {
                            found = true;
                            break;
                        }
                }
                if (!found)
                {
                    GameTalkMessage gtm = new GameTalkMessage("Client Message");
                    gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.RemoveChannelFilter.ToString(), channel);
                    return Send("GameTalkServer", gtm);
                }
            }

            return false;
        }

        /// <summary>
        /// Frame layout: int32 total size, int32 key length, key bytes, int32 value length, value
        /// bytes. For example, key initialize and value Foo give 4 + (4+10) + (4+3) = 25. ASCII
        /// encodes one byte per char, so string lengths equal byte counts. This writes to
        /// mConnection directly, bypassing Send's lock and reconnect, and swallows every error.
        /// </summary>
        private void SendKeywordMessage(string keywordKeyStr, string keywordValueStr)
        {
            // Create the streams and encode the strings
            int msgSize = 4; //  first int contains the message size

            msgSize += 4 + keywordKeyStr.Length;
            msgSize += 4 + keywordValueStr.Length;

            using (MemoryStream bufferStream = new MemoryStream(msgSize))
            {
                using (BinaryWriter wr = new BinaryWriter(bufferStream))
                {
                    try
                    {
                        wr.Write(msgSize);

                        byte[] newBytes = System.Text.Encoding.ASCII.GetBytes(keywordKeyStr);
                        wr.Write(newBytes.Length);
                        wr.Write(newBytes);
                        newBytes = System.Text.Encoding.ASCII.GetBytes(keywordValueStr);
                        wr.Write(newBytes.Length);
                        wr.Write(newBytes);

                        // The stream was created with capacity msgSize, and exactly that many
                        // bytes are written, so the internal buffer holds the packet with no spare
                        // bytes.
                        byte[] packet = bufferStream.GetBuffer();
                        mConnection.Send(packet);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Announces, in order, the platform (when set), the client assembly version (empty if it
        /// cannot be read) and finally the target name under the initialize keyword.
        /// </summary>
        private void SendTargetName()
        {
            if (mGameTalkConfig.Platform != null && mGameTalkConfig.Platform != String.Empty)
                SendKeywordMessage("gametalk.config.platform", mGameTalkConfig.Platform);

            string version = String.Empty;
            try
            {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
                // Hmm this should normally work!
            }

            SendKeywordMessage("gametalk.config.version", version);
            SendKeywordMessage("initialize", mGameTalkConfig.TargetName);
        }
        /// <summary>
        /// On a repeat connect the two registrations below are rejected as duplicates, because
        /// equal delegates already sit in mMessageHandlers; Reconnect resends their channels
        /// instead.
        /// </summary>
        private void OnConnect()
        {
            if (mConnection.Connected)
            {
                SendTargetName();

                MessageReceivedDelegate synchroDelegate = new MessageReceivedDelegate(HandleSynchronousMessages);
                this.RegisterMessageHandler(synchroDelegate, "GameTalk.Synchronous");

                MessageReceivedDelegate synchroResponseDelegate = new MessageReceivedDelegate(this.SynchronousMessageResponseHandler);
                this.RegisterMessageHandler(synchroResponseDelegate, "GameTalk.SynchroResponse");
            }
        }

        /// <summary>
        /// Frame layout: int32 total size, int32 target length, target ASCII bytes, int32 message
        /// length, message bytes. For example, target GameTalkServer (14 bytes) and a 20-byte
        /// message give 4 + 18 + 24 = 46. The message is built outside the lock, and only Reconnect
        /// and the send itself run under it.
        /// </summary>
        public bool Send(string target, GameTalkMessage message)
        {
            System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();

            byte[] targetBuf = encoder.GetBytes(target);
            byte[] messageBuf = message.GetBuffer();

            int bufferSize = 4;
            bufferSize += 4 + targetBuf.Length;
            bufferSize += 4 + messageBuf.Length;

            MemoryStream bufferStream = new MemoryStream(bufferSize);

            BinaryWriter wr = new BinaryWriter(bufferStream);

            wr.Write(bufferSize);
            wr.Write(targetBuf.Length);
            wr.Write(targetBuf);
            wr.Write(messageBuf.Length);
            wr.Write(messageBuf);

            wr.Flush();

            // As in SendKeywordMessage, the capacity equals the bytes written, so the internal
            // buffer is the exact frame.
            byte[] buffer = bufferStream.GetBuffer();

            Connection.ConnectionResult retVal = Connection.ConnectionResult.Failed;
            lock (mConnection)
            {
                if (Reconnect())
                    retVal = mConnection.Send(buffer);
            }

            // False also covers a failed reconnect, in which case nothing is sent.
            return retVal == Connection.ConnectionResult.Success;
        }
        /// <summary>
        /// Has three outcomes: the first call creates and connects a Connection; a dead connection
        /// is closed and replaced; a live one is reported as success without touching it.
        /// </summary>
        private bool Connect()
        {
            try
            {
                if (!mCustomPort)
                {
                    // A negative configured port leaves the current value; any exception from
                    // reading the configuration is ignored and the current port is kept.
                    int portNum = DRASANEX.GameTalkMessages.Configuration.Instance.GetGameTalkServerPortNum();
                    if (portNum >= 0)
                        mGameTalkConfig.PortNum = portNum;
                }
            }
            catch { }

            Connection.ConnectionResult res = Connection.ConnectionResult.Failed;
            if (mConnection == null)
            {
                mConnection = new Connection(mMessageCallback, mGameTalkConfig.MultiThreaded);
                res = mConnection.Connect(this.mIPAddress, this.mGameTalkConfig.PortNum);
                // Runs even when Connect failed; OnConnect checks Connected itself and then does
                // nothing.
                OnConnect();
            }
            else if (!mConnection.Connected)
            {
                // The old Connection is closed before being replaced, so a new Connection and
                // OnConnect handshake follows each reconnect.
                mConnection.Close();
                mConnection = new Connection(mMessageCallback, mGameTalkConfig.MultiThreaded);
                res = mConnection.Connect(this.mIPAddress, this.mGameTalkConfig.PortNum);
                if (res == Connection.ConnectionResult.Success)
                {
                    OnConnect();
                }
            }
            else if (mConnection.Connected)
            {
                res = Connection.ConnectionResult.Success;
            }
            return res == Connection.ConnectionResult.Success;
        }

        /// <summary>
        /// Returns early when already connected. Otherwise it connects and replays every stored
        /// channel filter, stopping at the first failure. The SendServerChannel calls reenter Send
        /// and Reconnect, which now return immediately because IsConnected is true.
        /// </summary>
        private bool Reconnect()
        {
            if (IsConnected)
                return true;

            if (!Connect())
                return false;
            
            // Re-establish the message handlers
            bool result = true;

            lock ( mMessageHandlers)
            {
                foreach (string channel in mMessageHandlers.Values)
                {
                    if (!SendServerChannel(channel))
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        // Puts a message on the queue telling the server to shut down the application
        public Connection.ConnectionResult SendShutDownMessage()
        {
            Connection.ConnectionResult retVal = Connection.ConnectionResult.Failed;

            if (mConnection == null)
                return retVal;

            lock (mConnection)
            {
                if (mConnection.Connected)
                {
                    string shutDownStr = "shutdown";

                    byte[] keyBuf = System.Text.Encoding.ASCII.GetBytes(shutDownStr);

                    int bufferSize = 8 + keyBuf.Length;

                    MemoryStream bufferStream = new MemoryStream(bufferSize);

                    BinaryWriter wr = new BinaryWriter(bufferStream);

                    wr.Write(bufferSize);
                    wr.Write(keyBuf.Length);
                    wr.Write(keyBuf);

                    byte[] buffer = bufferStream.GetBuffer();
                    retVal = mConnection.Send(buffer);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Handlers are cleared first so no later reconnect replays their filters. Only a
        /// ThreadStateException yields false, and any other exception propagates to the caller.
        /// </summary>
        public bool Shutdown()
        {
            try
            {
                lock (mMessageHandlers)
                {
                    mMessageHandlers.Clear();
                }
                if (mConnection != null)
                {
                    lock (mConnection)
                    {
                        SendShutDownMessage();
                        mConnection.Close();
                    }
                    mConnection = null;
                }
            }
            catch (ThreadStateException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The message carries the buffer limit, the target name as a key with empty content and,
        /// only when reset is true, a ClearBuffer entry.
        /// </summary>
        public bool StartBuffering(string target, int maxBufferedMessages, bool reset)
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.StartBuffering.ToString(), maxBufferedMessages.ToString());
            gtm.AddKeyContent(target, "");

            if (reset)
                gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.ClearBuffer.ToString(), reset.ToString());

            return Send("GameTalkServer", gtm);
        }
        public bool StopBuffering(string target, bool reset)
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.StopBuffering.ToString(), "");
            gtm.AddKeyContent(target, "");

            if (reset)
                gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.ClearBuffer.ToString(), reset.ToString());

            return Send("GameTalkServer", gtm);
        }

        public bool RequestServerVersion()
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.VersionRequest.ToString(), "");

            return Send("GameTalkServer", gtm);
        }
        public bool RequestRegisteredTargets()
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.RegisteredTargetsRequest.ToString(), "");

            return Send("GameTalkServer", gtm);
        }

        public bool SendIsAlivePing()
        {
            GameTalkMessage gtm = new GameTalkMessage("GameTalkServer.PING");
            return Send("GameTalkServer", gtm);
        }

        public bool GetAllConnectedTargets()
        {
            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.GetAllConnections.ToString(), "");

            return Send("GameTalkServer", gtm);
        }
        /// <summary>
        /// BinaryFormatter requires Target to be serializable; the serialized bytes travel as
        /// binary content under RegisteredTargetAddRequest.
        /// </summary>
        public bool RegisterTarget(Target target)
        {
            // Encode the target into a buffer
            MemoryStream bufferStream = new MemoryStream();
            BinaryFormatter serializeObj = new BinaryFormatter();
            serializeObj.Serialize(bufferStream, target);

            byte[] serializedBuff = bufferStream.ToArray();

            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContentAsBinary(GameTalkMessage.ClientServerMessages.RegisteredTargetAddRequest.ToString(), serializedBuff);

            return Send("GameTalkServer", gtm);
        }

        /// <summary>
        /// The frequency is sent as text and the serialized message is stored as binary content
        /// under the target name, so the server can resend it.
        /// </summary>
        public bool StartSendingMessageToRegisteredTargets(GameTalkMessage message, string targetName, int frequency)
        {
            byte[] messageBuf = message.GetBuffer();

            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.StartRepeatedSends.ToString(), frequency.ToString());
            gtm.AddKeyContentAsBinary(targetName, messageBuf);

            return Send("GameTalkServer", gtm);
        }
        public bool StopSendingMessageToRegisteredTargets(GameTalkMessage message, string targetName)
        {
            byte[] messageBuf = message.GetBuffer();

            GameTalkMessage gtm = new GameTalkMessage("Client Message");
            gtm.AddKeyContent(GameTalkMessage.ClientServerMessages.StopRepeatedSends.ToString(), "");
            gtm.AddKeyContentAsBinary(targetName, messageBuf);

            return Send("GameTalkServer", gtm);
        }

        /// <summary>
        /// Messages on channel PING are dropped. A handler matches when its channel is empty, equal
        /// to the message channel, or a prefix followed by a dot: Game matches Game and Game.Input
        /// but not Gameplay. Matches are copied under the lock and invoked outside it, so a handler
        /// can register or unregister without deadlocking.
        /// </summary>
        private void MessageReceived(byte[] buffer)
        {
            GameTalkMessage gtm = new GameTalkMessage(buffer);

            if (gtm.ChannelId.Equals("PING"))
                return;

            List<MessageReceivedDelegate> delegates = new List<MessageReceivedDelegate>();
            lock (mMessageHandlers)
            {
                foreach (KeyValuePair<MessageReceivedDelegate, string> vals in mMessageHandlers)
                {
                    string channel = vals.Value;

                    // Check for channel filtering
                    if (channel == "" || channel == gtm.ChannelId ||
                        (gtm.ChannelId.StartsWith(channel) && gtm.ChannelId.Length > channel.Length && gtm.ChannelId.Substring(channel.Length, 1) == "."))
                    {
                        MessageReceivedDelegate cb = vals.Key;
                        delegates.Add(cb);
                    }
                }
            }

            // Invoke the handlers and handle any exceptions cleanly
            foreach (MessageReceivedDelegate del in delegates)
            {
                try
                {
                    del(gtm);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("exception: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Reads the version of the assembly this class is compiled into, the same value
        /// SendTargetName sends.
        /// </summary>
        public string ClientVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        public string TargetName
        {
            get { return mGameTalkConfig.TargetName; }
        }

        /// <summary>
        /// Uses the same channel matching as MessageReceived. The result is true when at least one
        /// handler returned without throwing, whether or not it called Reply.
        /// </summary>
        private bool InvokeMatchingSynchoMsgHandler(SyncReplyGameTalkMessage synchroReplyGTM, GameTalkMessage message)
        {
            bool replied = false;
            List<SynchronousMessageReceivedDelegate> delegates = new List<SynchronousMessageReceivedDelegate>();
            lock (mSynchroMessageHandlers)
            {
                foreach (KeyValuePair<SynchronousMessageReceivedDelegate, string> vals in mSynchroMessageHandlers)
                {
                    string channel = vals.Value;

                    // Check for channel filtering
                    if (channel == "" || channel == message.ChannelId ||
                        (message.ChannelId.StartsWith(channel) && message.ChannelId.Length > channel.Length && message.ChannelId.Substring(channel.Length, 1) == "."))
                    {
                        SynchronousMessageReceivedDelegate cb = vals.Key;
                        delegates.Add(cb);
                    }
                }
            }

            // Invoke the handlers and handle any exceptions cleanly
            foreach (SynchronousMessageReceivedDelegate del in delegates)
            {
                try
                {
                    del(synchroReplyGTM, message);
                    replied = true;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("exception: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
            return replied;
        }

        /// <summary>
        /// Handler of our synchrous incoming messages
        /// </summary>
        /// <param name="gameTalkMessage">The GameTalkMessage that was received</param>
        private void HandleSynchronousMessages(GameTalkMessage gameTalkMessage)
        {
            // Traced example: an incoming channel GameTalk.Synchronous.Game.Query.1xxxxxxxxx loses
            // its prefix to become Game.Query.1xxxxxxxxx; the text after the last dot is the
            // padded id, the handler sees Game.Query, and the reply goes to
            // GameTalk.SynchroResponse.Game.Query.1xxxxxxxxx.
            string synchLessChannel = gameTalkMessage.ChannelId;
            // remove our GameTalk\.Synchronous. part for now
            string synchChannelStart = "GameTalk.Synchronous.";
            // The handler is registered for the GameTalk.Synchronous prefix, so a shorter channel
            // can only be that bare prefix; it is asserted and then ignored.
            if (synchLessChannel.Length < synchChannelStart.Length)
            {
                Debug.Assert(false, "Received a GameTalkMessage in our synchronous GameTalkMessage handler that doesn't have the synchronous string in the channel - not sure how that is possible!");
            }
            else
            {
                synchLessChannel = synchLessChannel.Substring(synchChannelStart.Length);
                int lastDotIndex = synchLessChannel.LastIndexOf('.');
                if (lastDotIndex == -1)
                {
                    Debug.Assert(false, "Received a GameTalkMessage in our synchronous GameTalkMessage handler that doesn't have enough parts (separated by \".\") - not sure how that is possible!");
                }
                else
                {
                    string replyChannel = "GameTalk.SynchroResponse." + synchLessChannel;
                    // Send is passed in as a delegate, so the reply object can answer on
                    // replyChannel without keeping a reference to this instance.
                    SyncReplyGameTalkMessage synchroReplyGTM = new SyncReplyGameTalkMessage(gameTalkMessage, this.Send, replyChannel);

                    string actualMessageChannel = synchLessChannel.Substring(0, lastDotIndex);
                    gameTalkMessage.ChannelId = actualMessageChannel; // so users don't need to worry about how the channel was massaged for synchronous reasons

                    bool invoked = InvokeMatchingSynchoMsgHandler(synchroReplyGTM, gameTalkMessage);
                      // Ensures the sender always gets an answer rather than waiting out its
                      // polls; the issue text tells it whether no handler matched or a handler did
                      // not reply.
                      if (!synchroReplyGTM.Replied)
                    {
                        if (invoked)
                            synchroReplyGTM.AddKeyContent("SynchronousGameTalkIssue", "User did not reply in their callback");
                        else
                            synchroReplyGTM.AddKeyContent("SynchronousGameTalkIssue", "User did not register a synchronous GameTalkMessage handler");
                        synchroReplyGTM.Reply();
                    }
                }
            }
        }

        /// <summary>
        /// Registration is local only; returns false for a delegate already registered, leaving its
        /// original channel unchanged.
        /// </summary>
        public bool RegisterSynchronousMessageHandler(SynchronousMessageReceivedDelegate userCallback, string channel)
        {
            lock (mSynchroMessageHandlers)
            {
                if (!mSynchroMessageHandlers.ContainsKey(userCallback))
                {
                    mSynchroMessageHandlers.Add(userCallback, channel);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        public void UnregisterSynchronousMessageHandler(SynchronousMessageReceivedDelegate synchroMessageHandler)
        {
            lock (mSynchroMessageHandlers)
            {
                if (mSynchroMessageHandlers.ContainsKey(synchroMessageHandler))
                    mSynchroMessageHandlers.Remove(synchroMessageHandler);
            }
        }

        /// <summary>
        /// Only messages carrying a synchronous id chunk are stored; anything else on the response
        /// channel is ignored.
        /// </summary>
        private void SynchronousMessageResponseHandler(GameTalkMessage gameTalkMessage)
        {
            uint synchroGtmId = 0;

            // If this fails to get this value, then it's not for us!
            if (!SyncReplyGameTalkMessage.GetSynchroId(gameTalkMessage, ref synchroGtmId))
                return;

            // The receive thread stores the reply while the sender polls for it. A second reply with
            // the same id that arrives before the waiting sender removes the first is dropped.
            mSynchronousResponseGtms.TryAdd(synchroGtmId, gameTalkMessage);
        }

        /// <summary>
        /// The id is padded with x up to 10 characters, the length of the largest uint: id 1
        /// becomes 1xxxxxxxxx, and 4294967295 gets no padding. The caller's message is changed in
        /// place: it keeps the synchronous channel and the added id chunk after the call, and only
        /// the returned message gets the original channel back.
        /// </summary>
        public GameTalkMessage SendSynchronousMessage(string target, GameTalkMessage gameTalkMessage, int numOfPolls, int idleTime)
        {
            // For our synchronous callbacks - first set up an ID that will be attached to the GameTalkMessage - so when it comes back the callback will know it's correct
            uint synchroGtmId = ++mSyncMsgUidCounter;
            string uniqueId = Convert.ToString(synchroGtmId);

            // Join the ID with the channel + .GameTalk.Synchronous. - so we know where to send the result
            string synchroChannel = gameTalkMessage.ChannelId + "." + uniqueId; // lets add the unique number at the end of the gametalk.synchronous string so as to make a more unique channel
            for (int padLength = uniqueId.Length; padLength < 10; ++padLength)
            {
                // lets add some magic numbers so all numbers of the max size of UInt have the same length!
                synchroChannel += "x";
            }
            string oldChannel = gameTalkMessage.ChannelId;
            gameTalkMessage.ChannelId = "GameTalk.Synchronous." + synchroChannel;

            // Finally put our magic number in the chunk data so the message dispatcher can identify this as a special message
            gameTalkMessage.AddChunkData(BitConverter.GetBytes(synchroGtmId), GameTalkChunkType.SYNCRONIZED_MESSAGE_RESULT);

            // The send result is not checked; a failed send simply ends with a null return once
            // the polls run out.
            this.Send("@." + target, gameTalkMessage);

            GameTalkMessage returnedGtm = null;

            //Since things could be lost at some point, we want to give up waiting after a while - for now let's say that is maximum 'poll' time.
            for (int iteration =0; iteration < numOfPolls && !mSynchronousResponseGtms.TryGetValue(synchroGtmId, out returnedGtm); ++iteration)
                Thread.Sleep(idleTime);

            // Removed whether or not it was found, so a reply that arrived during the final sleep
            // does not stay in the dictionary.
            mSynchronousResponseGtms.TryRemove(synchroGtmId, out _);

            if (returnedGtm != null)
                returnedGtm.ChannelId = oldChannel; // return to normal so nobody see's our crazy scheme!

            return returnedGtm;
        }

        /// <summary>
        /// Throws when no Connection exists; the count comes from the connection's write buffer.
        /// </summary>
        public int Peek()
        {
            return mConnection.NumPacketsToProcessFromWriteBuffer();
        }

        public void PollBufferedData()
        {
            mConnection.PollBufferedData();
        }

        /// <summary>
        /// Meant for instances created with MultiThreaded false, where the caller drives receiving
        /// by calling this.
        /// </summary>
        public void Poll()
        {
            Debug.Assert(!mGameTalkConfig.MultiThreaded, "Poll should only be used in single-threaded mode");
            mConnection.Poll();
        }

        public string GetPlatformFromTargetMetaData(string targetMetaData)
        {
            string result = String.Empty;
            int idx = targetMetaData.IndexOf(":");
            if (idx > 0)
                return targetMetaData.Substring(0, idx);

            return result;
        }

        /// <summary>
        /// The colon index is always below the length when one is found, so the second test never
        /// fails. PC:1.2 gives 1.2, PC: gives an empty string, and :1.2 also gives an empty string,
        /// because idx must be above zero.
        /// </summary>
        public string GetVersionFromTargetMetaData(string targetMetaData)
        {
            string result = String.Empty;
            int idx = targetMetaData.IndexOf(":");
            if (idx > 0 && idx < targetMetaData.Length)
                result = targetMetaData.Substring(idx + 1);

            return result;
        }
    }
}
