/*
 * Wraps a TCP socket as a Listener, the transport for one router client or target.
 * TcpSocketListener either adopts an already accepted socket or holds target details for a later
 * outbound connection. In both cases OnSuccessfulConnection settles the "address:port" unique name
 * and raises a LogConnection logging event. Sends go out asynchronously through BeginSend, with
 * the message as state for error reporting, while reads block in Receive. RegisteredTcpSocket adds
 * an outbound Connect, queues messages while it is not processing data from the wire, and flushes
 * that queue in order ahead of the next message sent once processing is on.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using DRASANEX.GameTalkMessages;
using System.Diagnostics;

namespace DRASANEX.GameTalkRouter
{
    public class TcpSocketListener : Listener
    {
        public string IpAddress
        {
            get { return mIpAddress; }
        }

        public int Port
        {
            get { return mPort; }
        }

        /// <summary>
        /// A null socket means the listener never connected or was already torn down; otherwise
        /// this reports Socket.Connected, which reflects the state as of the socket's last
        /// operation.
        /// </summary>
        public override bool Connected
        {
            get
            {
                if (null == mClientSocket)
                    return (false);

                return (mClientSocket.Connected);
            }
        }

        public override string RemoteEndPoint
        {
            get 
            {
                if (null == mClientSocket)
                    return (string.Empty);

                return (mClientSocket.RemoteEndPoint.ToString());
            }
        }

        /// <summary>
        /// For an accepted socket, mIpAddress starts empty, so OnSuccessfulConnection reads the
        /// address and port from the socket's remote end point.
        /// </summary>
        public TcpSocketListener(Socket clientSocket)
        {
            mClientSocket = clientSocket;
            mClientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            OnSuccessfulConnection();
        }

        /// <summary>
        /// Null target or platform names become empty strings, and the unique name is built from
        /// address and port; for example, "host" and 4000 give "host:4000".
        /// </summary>
        public TcpSocketListener(string targetName, string ipAddress, int port, string platformName)
        {
            mTargetName = (null == targetName) ? string.Empty : targetName;
            mPlatformName = (null == platformName) ? string.Empty : platformName;
            mIpAddress = ipAddress;
            mPort = port;
            mUniqueName = string.Format("{0}:{1}", mIpAddress, mPort);
            ParseTargetName();
        }

        protected override void OnSuccessfulConnection()
        {
            // Address and port are filled in only when they are unknown; an outbound
            // RegisteredTcpSocket already has them, so for it this method just logs.
            if (string.IsNullOrEmpty(mIpAddress))
            {
                try
                {
                    // If the end point is not an IPEndPoint, "as" yields null and the next line
                    // throws, which leads to the fallback below.
                    IPEndPoint endPoint = mClientSocket.RemoteEndPoint as IPEndPoint;
                    mIpAddress = endPoint.Address.ToString();
                    mPort = endPoint.Port;
                    mUniqueName = string.Format("{0}:{1}", mIpAddress, mPort);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Exception: RemoteEndPoint: " + mClientSocket.RemoteEndPoint + " RemoteEndPoint Type: " + mClientSocket.RemoteEndPoint.GetType() + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                    mUniqueName = mClientSocket.RemoteEndPoint.ToString();
                    // The fallback splits the end point text on ':' and uses it only when there
                    // are exactly two parts. Text with more colons leaves address and port
                    // unchanged, and an unparsable port keeps its previous value.
                    string[] parts = mUniqueName.Split(new Char[] { ':' });

                    if (2 == parts.Length)
                    {
                        mIpAddress = parts[0];

                        try
                        {
                            mPort = Convert.ToInt32(parts[1]);
                        }
                        catch
                        { }

                    }
                }
            }

            // LogConnection is the type that NamedPipesLogger.ServerEventReceiver writes as a
            // "Connection:" line.
            LoggingEventArgs loggingEventArgs = new LoggingEventArgs(LoggingEventType.LogConnection, mUniqueName);
            ServerEventManager.LoggingSend(this, loggingEventArgs);
        }

        /// <summary>
        /// A missing or disconnected socket shuts the listener down and marks it for deletion
        /// instead of running the base poll.
        /// </summary>
        public override void Poll()
        {
            if ((null == mClientSocket) || (!mClientSocket.Connected))
            {
                ShutdownAndMarkForDeletion();
            }
            else
            {
                base.Poll();
            }
        }

        public override void StartReaderThreads()
        {
            if (null != mClientSocket)
                base.StartReaderThreads();
        }

        /// <summary>
        /// Completes a BeginSend started by SendData; ar.AsyncState holds the message that was
        /// passed there.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                mClientSocket.EndSend(ar);
            }
            catch (NullReferenceException)
            {
                //This happens when the connection is cancelled.
            }
            catch (Exception exception)
            {
                // Errors that arrive after the listener stopped processing or lost its connection
                // are dropped silently. Otherwise the error is logged with the message text, and
                // only a SocketException also shuts the connection down.
                if ((!mProcessDataFromWire) || (!Connected))
                    return;

                string sentMessage = string.Empty;
                try
                {
                    if (true == (ar.AsyncState is GameTalkMessage))
                    {
                        GameTalkMessage message = (GameTalkMessage)ar.AsyncState;
                        sentMessage = message.ToString();
                    }
                }
                catch
                {
                }
                LogMessage("SendCallback exception: " + exception.Message + " for message: " + sentMessage);
                if (exception is SocketException)
                    ShutdownAndMarkForDeletion();
            }
        }

        /// <summary>
        /// A failure thrown synchronously by BeginSend is always rethrown to the caller, and a
        /// SocketException also shuts the listener down first.
        /// </summary>
        protected override void SendData(byte[] buffer, int offset, int size, GameTalkMessage message)
        {
            try
            {
                mClientSocket.BeginSend(buffer, offset, size, SocketFlags.None, new AsyncCallback(this.SendCallback), message);
            }
            catch (Exception e)
            {
                if (e is SocketException)
                    ShutdownAndMarkForDeletion();
                throw;
            }
        }

        /// <summary>
        /// Blocks until data arrives; under Socket.Receive, a return of 0 means the remote side
        /// closed the connection.
        /// </summary>
        protected override int ReceiveData(byte[] buffer, int offset, int size)
        {
            return mClientSocket.Receive(buffer, offset, size, SocketFlags.None);
        }

        public override void KillThisConnectionsThreads()
        {
            // Guarding on mClientSocket makes repeat calls a no-op, because the socket field is
            // cleared further down.
            if (null != mClientSocket)
            {
                OnDisconnection();
                ShutdownAndMarkForDeletion();
                // The socket is closed before the base call, which releases any reader thread
                // blocked in Receive.
                mClientSocket.Close();
                base.KillThisConnectionsThreads();
                mClientSocket = null;
                try
                {
                    if (null != mTcpConnect)
                    {
                        mTcpConnect.Close();
                    }
                }
                catch
                {
                }
                mTcpConnect = null;

            }
        }

        protected Socket mClientSocket = null;
        protected TcpConnect mTcpConnect = null;

        protected string mIpAddress = string.Empty;
        protected int mPort = 0;
    }

    public class RegisteredTcpSocket : TcpSocketListener
    {
        public RegisteredTcpSocket(string targetName, string ipAddress, int port, string platformName, AddListenerDelegate addListenerDelegate, bool sameIpAddressAndPortAsServer)
            : base(targetName, ipAddress, port, platformName)
        {
            mSameIpAddressAndPortAsServer = sameIpAddressAndPortAsServer;
            // Processing starts off, so SendMessage queues messages until Connect succeeds.
            mProcessDataFromWire = false;
            // The listener is handed to the delegate and registered to all channels under its
            // lowercase target name before any connection exists.
            addListenerDelegate(this);
            ServerEventArgs serverEventArgs = new ServerEventArgs(ServerEventType.RegisterClientToAllChannels, mTargetNameLowerCase);
            ServerEventManager.Send(this, serverEventArgs);
        }

        ~RegisteredTcpSocket()
        {
            KillThisConnectionsThreads();
        }

        /// <summary>
        /// Returns true at once when already connected. When the target's address and port match
        /// the server's, it logs a comment and returns false without trying.
        /// </summary>
        public bool Connect()
        {
            if (Connected)
                return (true);

            if (mSameIpAddressAndPortAsServer)
            {
                LoggingEventArgs loggingEventArgs = new LoggingEventArgs(LoggingEventType.LogComment, "The target/client " + TargetNameLowerCase + " has the same IP address and port as the GameTalkServer - update its details in the TargetManager.");
                ServerEventManager.LoggingSend(this, loggingEventArgs);
                return (false);
            }

            mTcpConnect = new TcpConnect();
            bool connected = false;
            // An empty address skips the attempt and leaves connected false.
            if (mIpAddress.Length > 0)
            {
                connected = mTcpConnect.Connect(mIpAddress, mPort);
                if (connected)
                {
                    mClientSocket = mTcpConnect.ClientSocket;
                    mClientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // OnSuccessfulConnection runs before processing is switched on; mIpAddress is
                    // already set, so it only logs the connection.
                    OnSuccessfulConnection();
                    mProcessDataFromWire = true;
                }
            }
            // A client that did not connect is closed, so a retry does not leave its socket open.
            if (!connected)
                mTcpConnect.Close();
            return (connected);
        }

        /// <summary>
        /// Sends the queued messages in arrival order with logging on; an exception ends the drain
        /// and leaves the later messages queued.
        /// </summary>
        public void SendAllQueuedMessages()
        {
            try
            {
                lock (mUnconnectedMessageQueue)
                {
                    if (mUnconnectedMessageQueue.Count > 0)
                    {
                        while (mUnconnectedMessageQueue.Count > 0)
                        {
                            MessageAndSender messageAndSender = mUnconnectedMessageQueue.Dequeue();
                            SerializeAndAsyncSend(messageAndSender.mSender, messageAndSender.mGameTalkMessage, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TcpServer.DebugLog("[RegisteredTcpSocket.SendAllQueuedMessages] exception: " + ex.Message);
            }
        }

        public void ClearQueuedMessages()
        {
            lock (mUnconnectedMessageQueue)
            {
                mUnconnectedMessageQueue.Clear();
            }
        }

        private class MessageAndSender
        {
            public MessageAndSender(GameTalkMessage gameTalkMessage, string sender)
            {
                mGameTalkMessage = gameTalkMessage;
                mSender = sender;
            }
            public GameTalkMessage mGameTalkMessage = null;
            public String mSender = null;
        };

        /// <summary>
        /// While processing is off, the message is queued and nothing is sent. Once processing is
        /// on, the queue is flushed first so that earlier messages go out before this one.
        /// </summary>
        public override void SendMessage(string sender, GameTalkMessage message, bool logMessage)
        {
            if (!mProcessDataFromWire)
            {
                try
                {
                    lock (mUnconnectedMessageQueue)
                    {
                        mUnconnectedMessageQueue.Enqueue(new MessageAndSender(message, sender));
                    }
                }
                catch (System.Exception e)
                {
                    TcpServer.DebugLog("RegisteredTcpSocket.SendMessage] exception: " + e.Message);
                }
                return;
            }
            SendAllQueuedMessages();
            SerializeAndAsyncSend(sender, message, logMessage);
        }

        /// <summary>
        /// Reads and writes only mUserHasRemovedRegisteredListener, so any setter call here changes
        /// the user-removal flag.
        /// </summary>
        public override bool IsMarkedForDeletion
        {
            get { return mUserHasRemovedRegisteredListener; }
            set { mUserHasRemovedRegisteredListener = value; }
        }

        /// <summary>
        /// True whenever a socket object is held, even one that is no longer connected; Connected
        /// gives the live state.
        /// </summary>
        public bool HasAConnection
        {
            get
            {
                if (mClientSocket != null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// With no socket there is nothing to tear down, so a registered target that never
        /// connected is left as it is.
        /// </summary>
        public override void KillThisConnectionsThreads()
        {
            if (null == mClientSocket) // No data to kill threads to wait for.
                return;
            base.KillThisConnectionsThreads();
        }

        public void StopSocketAndReregister()
        {
            if (null == mClientSocket)
                return;
            // Tears down the socket and threads through TcpSocketListener's version, then
            // registers the target to all channels again, as the constructor does.
            base.KillThisConnectionsThreads();
            ServerEventArgs serverEventArgs = new ServerEventArgs(ServerEventType.RegisterClientToAllChannels, mTargetNameLowerCase);
            ServerEventManager.Send(this, serverEventArgs);
        }

        public void UpdateDetails(Target target)
        {
            // The same-as-server flag is refreshed only together with a changed address, port or
            // platform, and the unique name is rebuilt from the new address and port.
            if ((IpAddress != target.IpAddress) || (Port != target.Port) || (PlatformName != target.Platform))
            {
                //do not allow if connected - disconnect first
                if (!Connected)
                {
                    mIpAddress = target.IpAddress;
                    mPort = target.Port;
                    mPlatformName = target.Platform;
                    mUniqueName = string.Format("{0}:{1}", mIpAddress, mPort);
                    mSameIpAddressAndPortAsServer = target.SameIpAddressAndPortAsServer;
                }
            }
        }

        /// <summary>
        /// Also serves as the lock object for its own contents.
        /// </summary>
        Queue<MessageAndSender> mUnconnectedMessageQueue = new Queue<MessageAndSender>();
        bool mSameIpAddressAndPortAsServer = false;
        bool mUserHasRemovedRegisteredListener = false;
    }
}
