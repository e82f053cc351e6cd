/*
 * Subclasses supply the transport through Connected, RemoteEndPoint, SendData and ReceiveData;
 * this class does the rest. StartReaderThreads runs ReaderThread, which gathers received bytes,
 * cuts them into size-prefixed packets and passes each to ProcessPacket: keyword targets set the
 * name, platform or version or stop reading, and any other target is raised to ServerEventManager
 * as DataChannelData. When the reader ends it sets a flag that the server's Poll turns into a
 * deletion mark. Outgoing messages go through SerializeAndAsyncSend with a length prefix and are
 * logged through LogTraffic.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// One connection of the server, whatever carries it (TCP socket, USB device). Its reader
    /// thread turns the bytes of ReceiveData into client packets: keywords set the name, platform
    /// and version or end the connection, any other packet goes to the server to be routed.
    /// </summary>
    public abstract class Listener
    {
        /// <summary>
        /// A packet with this target carries the connection's name as its value; the shutdown
        /// target ends the reader loop.
        /// </summary>
        public const string kInitializeKeyword = "initialize";
        public const string kShutdownKeyword = "shutdown";

        public abstract bool Connected { get; }

        public abstract string RemoteEndPoint { get; }

        protected abstract void SendData(byte[] buffer, int offset, int size, GameTalkMessage message);

        /// <summary>
        /// Returns the number of bytes placed in buffer; zero or less ends the reader thread.
        /// </summary>
        protected abstract int ReceiveData(byte[] buffer, int offset, int size);

        public string TargetName
        {
            get { return mTargetName; }
        }

        public string TargetNameLowerCase
        {
            get { return mTargetNameLowerCase; }
        }

        public string PlatformName
        {
            get { return mPlatformName; }
        }

        public string Version
        {
            get { return mVersion; }
        }

        /// <summary>
        /// "ip:port" of a socket, else the remote end point; the connection log lines use it.
        /// </summary>
        public string UniqueName
        {
            get { return string.IsNullOrEmpty(mUniqueName) ? RemoteEndPoint : mUniqueName; }
        }

        /// <summary>
        /// A listener that stopped processing data from the wire is removed by the server.
        /// </summary>
        internal bool ProcessDataFromWire
        {
            get { return mProcessDataFromWire; }
        }

        /// <summary>
        /// An inverse view of mProcessDataFromWire: setting it true stops processing data from the
        /// wire.
        /// </summary>
        public virtual bool IsMarkedForDeletion
        {
            get { return !mProcessDataFromWire; }
            set { mProcessDataFromWire = !value; }
        }

        protected virtual void OnSuccessfulConnection()
        {
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogConnection, UniqueName));
        }

        protected virtual void OnDisconnection()
        {
            // Logged once per reader start, as StartReaderThreads clears the flag.
            if (mDisconnectionLogged)
                return;
            mDisconnectionLogged = true;
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogDisconnection, UniqueName));
        }

        /// <summary>
        /// Called once the target sent its name; the server then files it under that name.
        /// With sendTargetTheirName the target's own name is in the connected targets list it gets.
        /// </summary>
        public virtual void OnReceiptOfConnectorsName(bool sendTargetTheirName)
        {
            ParseTargetName();
            // The log line is unique name, name, platform and version joined by colons; platform
            // and version hold only what arrived before the initialize packet, else empty.
            string text = string.Format("{0}:{1}:{2}:{3}", UniqueName, mTargetName, mPlatformName, mVersion);
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogConnectionName, text));
            ServerEventManager.Send(this, new ServerEventArgs(ServerEventType.TargetNameReceived, sendTargetTheirName));
        }

        protected void ParseTargetName()
        {
            if (null == mTargetName)
                mTargetName = string.Empty;
            mTargetNameLowerCase = mTargetName.ToLower();
        }

        /// <summary>
        /// Called by the server's poll thread; a listener whose reader has ended is marked for deletion.
        /// </summary>
        public virtual void Poll()
        {
            if (mReaderFinished)
                ShutdownAndMarkForDeletion();
        }

        public virtual void StartReaderThreads()
        {
            // A running reader is kept; a finished one is replaced by a new thread with its flags
            // reset.
            if ((null != mReaderThread) && mReaderThread.IsAlive)
                return;
            mReaderFinished = false;
            // Set before Start so the loop sees it on its first check.
            mReaderActive = true;
            mDisconnectionLogged = false;
            mReaderThread = new Thread(new ThreadStart(this.ReaderThread));
            mReaderThread.Name = "Listener reader " + UniqueName;
            // Background, so the reader does not keep the process alive.
            mReaderThread.IsBackground = true;
            mReaderThread.Start();
        }

        /// <summary>
        /// Stops the reader thread; callers close the connection first so a blocked ReceiveData returns.
        /// </summary>
        public virtual void KillThisConnectionsThreads()
        {
            mReaderActive = false;
            Thread readerThread = mReaderThread;
            // Skipped when called on the reader thread itself, which could not end while waiting
            // for itself.
            if ((null != readerThread) && (Thread.CurrentThread != readerThread))
            {
                // Waits up to one second, and clears mReaderThread even if the thread is still
                // alive after that.
                readerThread.Join(1000);
                mReaderThread = null;
            }
        }

        protected virtual void ShutdownAndMarkForDeletion()
        {
            mProcessDataFromWire = false;
        }

        public virtual void SendMessage(string sender, GameTalkMessage message, bool logMessage)
        {
            SerializeAndAsyncSend(sender, message, logMessage);
        }

        /// <summary>
        /// Sets the sender chunk (replacing one that came with the message) and sends
        /// [payload length][message buffer].
        /// </summary>
        protected void SerializeAndAsyncSend(string sender, GameTalkMessage message, bool logMessage)
        {
            // An empty or null sender adds no sender chunk.
            if (!string.IsNullOrEmpty(sender))
                message.AddChunkData(Encoding.ASCII.GetBytes(sender), (uint)GameTalkMessage.InternalType.Sender);

            byte[] messageBuffer = message.GetBuffer();
            byte[] packet = new byte[4 + messageBuffer.Length];
            // The prefix holds the payload length without its own 4 bytes, unlike incoming packets
            // whose size includes them, in the machine's byte order: a 100-byte buffer becomes a
            // 104-byte packet starting with 100.
            Buffer.BlockCopy(BitConverter.GetBytes(messageBuffer.Length), 0, packet, 0, 4);
            Buffer.BlockCopy(messageBuffer, 0, packet, 4, messageBuffer.Length);

            SendData(packet, 0, packet.Length, message);

            if (logMessage)
                LogTraffic(LoggingEventType.LogMessageSent, sender, mTargetName, message);
        }

        internal static void LogTraffic(LoggingEventType type, string sender, string target, GameTalkMessage message)
        {
            LoggingLevel level = ConfigReader.Instance.LogLevel;
            // Returns before any text is built when logging is off.
            if (LoggingLevel.NO_LOGGING == level)
                return;

            string text;
            // Full logging rebuilds the message from its serialized buffer and prints that copy.
            if (LoggingLevel.FULL_LOGGING == level)
                text = new GameTalkMessage(message.GetBuffer()).ToStringMinusChannel();
            else
                text = message.ToStringMinusChannel();
            // The text is sender, target, channel and message joined by colons.
            ServerEventManager.LoggingSend(null, new LoggingEventArgs(type, string.Format("{0}:{1}:{2}:{3}", sender, target, message.ChannelId, text)));
        }

        protected void LogMessage(string message)
        {
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogComment, UniqueName + " " + message));
        }

        private void ReaderThread()
        {
            byte[] readBuffer = new byte[64 * 1024];
            // Holds bytes read but not yet part of a whole packet, carried across reads.
            byte[] pending = new byte[64 * 1024];
            int pendingCount = 0;

            try
            {
                while (mReaderActive)
                {
                    int count = ReceiveData(readBuffer, 0, readBuffer.Length);
                    if (count <= 0)
                        break;

                    if (pendingCount + count > pending.Length)
                        Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingCount + count));
                    Buffer.BlockCopy(readBuffer, 0, pending, pendingCount, count);
                    pendingCount += count;

                    // Each packet is [total size, these 4 bytes included][length][target][length][value].
                    int offset = 0;
                    // Four bytes are needed before the size can be read; the loop also stops once
                    // a shutdown packet clears the flag.
                    while (mReaderActive && (pendingCount - offset >= 4))
                    {
                        int size = BitConverter.ToInt32(pending, offset);
                        // A size under 8 cannot hold the size and the target length, so reading
                        // stops and the thread ends.
                        if (size < 8)
                        {
                            mReaderActive = false;
                            break;
                        }
                        if (pendingCount - offset < size)
                        {
                            // A partial packet larger than the buffer gets room for its full size,
                            // so a 131,072-byte buffer grows to 200,000 bytes for a 200,000-byte
                            // packet.
                            if (size > pending.Length)
                                Array.Resize(ref pending, size);
                            break;
                        }
                        ProcessPacket(pending, offset, size);
                        offset += size;
                    }
                    if (offset > 0)
                    {
                        // Leftover bytes of a partial packet move to the start for the next read.
                        Buffer.BlockCopy(pending, offset, pending, 0, pendingCount - offset);
                        pendingCount -= offset;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions raised after mReaderActive was cleared, such as from closing the
                // connection to unblock the read, are not logged.
                if (mReaderActive)
                    TcpServer.DebugLog("[Listener.ReaderThread] " + UniqueName + " exception: " + e.Message);
            }
            // Every exit path sets this, so Poll marks the listener for deletion.
            mReaderFinished = true;
        }

        private void ProcessPacket(byte[] buffer, int offset, int size)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer, offset, size)))
            {
                reader.ReadInt32();
                // Example: target initialize with value Foo is the Int32 values 25 and 10, the ten
                // ASCII bytes, then 3 and the three bytes, where 25 = 4 + 4 + 10 + 4 + 3.
                string target = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                byte[] value = new byte[0];
                // The value part is optional; without its length the value is empty.
                if (reader.BaseStream.Length - reader.BaseStream.Position >= 4)
                    value = reader.ReadBytes(reader.ReadInt32());

                // Matching is exact and case-sensitive; keyword packets are consumed here and
                // never routed.
                switch (target)
                {
                    case kInitializeKeyword:
                        mTargetName = Encoding.ASCII.GetString(value);
                        OnReceiptOfConnectorsName(true);
                        return;
                    case GameTalkMessage.sPlatformKeywordMessage:
                        mPlatformName = Encoding.ASCII.GetString(value);
                        return;
                    case GameTalkMessage.sVersionKeywordMessage:
                        mVersion = Encoding.ASCII.GetString(value);
                        return;
                    case kShutdownKeyword:
                        mReaderActive = false;
                        return;
                }

                GameTalkMessage message = new GameTalkMessage(value, false);
                // Any other target is the destination name; the event also carries this
                // connection's name as the sender.
                ServerEventManager.Send(this, new MessageEventArgs(ServerEventType.DataChannelData, mTargetName, target, message));
            }
        }

        protected string mTargetName = string.Empty;
        protected string mTargetNameLowerCase = string.Empty;
        protected string mPlatformName = string.Empty;
        protected string mVersion = string.Empty;
        protected string mUniqueName = string.Empty;
        protected bool mProcessDataFromWire = true;

        private Thread mReaderThread = null;
        /// <summary>
        /// Volatile because the reader thread and the threads that stop or poll it share these
        /// flags.
        /// </summary>
        private volatile bool mReaderActive = false;
        private volatile bool mReaderFinished = false;
        private bool mDisconnectionLogged = false;
    }
}
