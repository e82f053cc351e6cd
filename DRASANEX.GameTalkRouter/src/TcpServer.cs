/*
 * Runs a TCP message router whose shared state is the listener list, a tree of listeners filed by
 * dotted name, per-listener channel filters, per-name message buffers and repeated sends, all
 * guarded by mLock. Start reads the port and the stored targets, registers ServerEventReceiver,
 * opens the socket and starts three background threads. The accept thread wraps each incoming
 * socket in a TcpSocketListener and adds it. Listeners raise server events that are handled under
 * the lock: they file names, open all channels, or route data. Routed data either goes to the
 * server's own request handler or to the listeners chosen by name and channel filter. Stop ends
 * the threads and clears every collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// The router: accepts clients on the port stored in the registry (9876 when none), makes a
    /// listener per connection and per registered target, routes their messages by target name and
    /// channel and answers the messages sent to GameTalkServer. Listening, polling and connecting
    /// registered targets run on the server's own threads.
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Used when the stored port is zero or negative; also the value Port reports before Start
        /// runs.
        /// </summary>
        public const int kDefaultPort = 9876;

        public TcpServer()
        {
            // Made once and kept in a field, so that Stop can unregister the same delegate
            // instance that Start registered.
            mServerEventHandler = new ServerEventHandler(this.ServerEventReceiver);
        }

        public int Port
        {
            get { return mPort; }
        }

        public static void DebugLog(string message)
        {
            Trace.WriteLine(message);
        }

        public void Start()
        {
            // The port is read before anything else because the registered targets use it to
            // decide whether they point back at this server.
            mPort = Configuration.Instance.GetGameTalkServerPortNum();
            if (mPort <= 0)
                mPort = kDefaultPort;

            // Only the logger chosen here is disposed in Stop.
            if (Configuration.Instance.UseNamedPipes)
                mLogger = new NamedPipesLogger();
            else
                mLogger = new FileLogger();

            string ipAddress = Network.ResolveIpAddress(Dns.GetHostName());
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogConfiguration, string.Format("IpAddress: {0} Port: {1}", ipAddress, mPort)));

            // The handler is registered before mActive is set and before any listener exists.
            // Events raised by the first listeners are therefore already received.
            ServerEventManager.Register(mServerEventHandler);
            mActive = true;

            // The registered targets are set up before the TCP listener opens.
            // AddOrUpdateRegisteredTarget compares their port with mPort, which was set above.
            foreach (Target target in Configuration.Instance.GetRegisteredTargets(mPort))
                AddOrUpdateRegisteredTarget(target);

            mTcpListener = new TcpListener(IPAddress.Any, mPort);
            mTcpListener.Start();

            // All three threads are background threads and loop while mActive holds. Stop clears
            // mActive to end them.
            mAcceptThread = StartThread(this.AcceptThread, "TcpServer accept");
            mPollThread = StartThread(this.PollThread, "TcpServer poll");
            mRegisteredTargetsThread = StartThread(this.RegisteredTargetsThread, "TcpServer registered targets");
        }

        public void Stop()
        {
            // Clearing mActive first makes each thread's loop stop. The accept thread then sees
            // the exception thrown by the stopped listener as a shutdown rather than an error.
            mActive = false;
            try
            {
                if (null != mTcpListener)
                    mTcpListener.Stop();
            }
            catch { }

            // Each join waits at most two seconds. A thread still busy after that, for example
            // inside a blocking connect, is left running as a background thread.
            foreach (Thread thread in new Thread[] { mAcceptThread, mPollThread, mRegisteredTargetsThread })
            {
                if (null != thread)
                    thread.Join(2000);
            }

            // A snapshot is used so that killing connection threads happens outside mLock. One
            // listener that throws does not stop the others from being killed.
            foreach (Listener listener in GetAllListeners())
            {
                try
                {
                    listener.KillThisConnectionsThreads();
                }
                catch { }
            }
            lock (mLock)
            {
                mListeners.Clear();
                // A new root drops every filed name at once, matching the cleared mFiledNames.
                mRoot = new ChannelIndexedListeners();
                mFiledNames.Clear();
                mChannelFilters.Clear();
                mBuffers.Clear();
                mRepeatedSends.Clear();
            }

            ServerEventManager.Unregister(mServerEventHandler);
            if (null != mLogger)
                mLogger.Dispose();
            mLogger = null;
        }

        /// <summary>
        /// A new listener starts with an empty filter list. ChannelFilterMatches returns false for
        /// it until it adds a filter or is registered to all channels, so it receives nothing
        /// routed until then.
        /// </summary>
        public void AddListener(Listener listener)
        {
            lock (mLock)
            {
                mListeners.Add(listener);
                mChannelFilters[listener] = new List<string>();
            }
            // Reader threads start after the listener is in mListeners. ServerEventReceiver
            // ignores events from listeners not in that list.
            listener.StartReaderThreads();
        }

        public Listener[] GetAllListeners()
        {
            lock (mLock)
            {
                // Returns a copy, so callers can iterate while other threads add or remove
                // listeners.
                return mListeners.ToArray();
            }
        }

        private static Thread StartThread(ThreadStart start, string name)
        {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        #region Threads

        private void AcceptThread()
        {
            while (mActive)
            {
                try
                {
                    // Blocks until a client connects; stopping mTcpListener in Stop makes this
                    // call throw, which ends the wait.
                    Socket socket = mTcpListener.AcceptSocket();
                    // A connection accepted in the same moment as Stop is closed rather than added
                    // to a server that is shutting down.
                    if (!mActive)
                    {
                        socket.Close();
                        break;
                    }
                    // Disables Nagle's algorithm so small messages go out without waiting to be
                    // coalesced.
                    socket.NoDelay = true;
                    AddListener(new TcpSocketListener(socket));
                }
                catch (Exception e)
                {
                    // Exceptions after Stop are expected and not logged. During normal running the
                    // short sleep keeps a repeating failure from spinning the thread.
                    if (mActive)
                    {
                        DebugLog("[TcpServer.AcceptThread] exception: " + e.Message);
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Polls every listener, removes those marked for deletion and makes the repeated sends.
        /// </summary>
        private void PollThread()
        {
            while (mActive)
            {
                try
                {
                    foreach (Listener listener in GetAllListeners())
                    {
                        // Removal happens here, on the same thread that polls. Listeners marked
                        // elsewhere, such as by RegisteredTargetsThread, are only dropped at this
                        // point.
                        listener.Poll();
                        if (listener.IsMarkedForDeletion)
                            RemoveListener(listener);
                    }

                    // Route reads the shared collections, so the repeated sends run under the same
                    // lock as event handling.
                    lock (mLock)
                    {
                        DateTime now = DateTime.UtcNow;
                        foreach (RepeatedSend repeatedSend in mRepeatedSends)
                        {
                            // A new entry has mNextSend of DateTime.MinValue, so it fires on the
                            // first pass. With mFrequency 500 and a send at time t, the next send
                            // is due at t plus 500 ms, checked every 10 ms or so.
                            if (now < repeatedSend.mNextSend)
                                continue;
                            repeatedSend.mNextSend = now.AddMilliseconds(repeatedSend.mFrequency);
                            // The original requester is passed as the source, so a target of "*!"
                            // still skips it. mSender is the name it had when the repeat was
                            // started.
                            Route(repeatedSend.mFrom, new MessageEventArgs(ServerEventType.DataChannelData, repeatedSend.mSender, repeatedSend.mTarget, new GameTalkMessage(repeatedSend.mBuffer, false)));
                        }
                    }
                }
                catch (Exception e)
                {
                    DebugLog("[TcpServer.PollThread] exception: " + e.Message);
                }
                // The 10 ms sleep sets the poll rate and the timing resolution of repeated sends.
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads the stored targets again each round, so that targets added, changed or removed in
        /// the monitor take effect, and keeps connecting the registered targets that have no live
        /// connection; once one connects the messages queued for it are sent.
        /// </summary>
        private void RegisteredTargetsThread()
        {
            while (mActive)
            {
                // This list is read once per round and used both to update the targets and to
                // decide which sockets to drop.
                Target[] stored = Configuration.Instance.GetRegisteredTargets(mPort);
                foreach (Target target in stored)
                    AddOrUpdateRegisteredTarget(target);
                foreach (Listener listener in GetAllListeners())
                {
                    RegisteredTcpSocket registeredTcpSocket = listener as RegisteredTcpSocket;
                    if (null == registeredTcpSocket)
                        continue;
                    // A socket whose name is no longer stored is only marked here; PollThread's
                    // next pass removes it and tells the other clients it disconnected.
                    if (!stored.Any(t => t.NameLowerCase == registeredTcpSocket.TargetNameLowerCase))
                        registeredTcpSocket.IsMarkedForDeletion = true;
                    // Sockets that are both connected and processing wire data are left alone. Any
                    // other live registered socket is reset and reconnected on every round.
                    if (!mActive || registeredTcpSocket.IsMarkedForDeletion || (registeredTcpSocket.ProcessDataFromWire && registeredTcpSocket.Connected))
                        continue;
                    try
                    {
                        registeredTcpSocket.StopSocketAndReregister();
                        if (registeredTcpSocket.Connect())
                        {
                            registeredTcpSocket.StartReaderThreads();
                            lock (mLock)
                            {
                                // Sent under mLock because routing also runs under it. The queued
                                // messages therefore go out without a routed message from another
                                // thread landing among them.
                                registeredTcpSocket.SendAllQueuedMessages();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        DebugLog("[TcpServer.RegisteredTargetsThread] exception: " + e.Message);
                    }
                }
                // The one-second pause is split into 100 ms steps that check mActive, so Stop's
                // two-second join is not held up by a full sleep.
                for (int i = 0; (i < 10) && mActive; i++)
                    Thread.Sleep(100);
            }
        }

        #endregion

        private void RemoveListener(Listener listener)
        {
            // Threads are killed before taking the lock, so the lock is not held while the
            // connection shuts down.
            listener.KillThisConnectionsThreads();
            lock (mLock)
            {
                // A listener already removed returns here, so the disconnect notice goes out at
                // most once per removal.
                if (!mListeners.Remove(listener))
                    return;
                mChannelFilters.Remove(listener);
                UnfileListener(listener);
                // Only named listeners are announced. The listener is already out of mListeners,
                // so the notice reaches the remaining clients and not the one leaving.
                if (listener.TargetName.Length > 0)
                    SendTargetNotice(GameTalkMessage.ClientServerMessages.DisconnectedTargetMessage, new Listener[] { listener }, null);
            }
        }

        private void ServerEventReceiver(object sender, ServerEventArgs e)
        {
            Listener listener = sender as Listener;
            lock (mLock)
            {
                // Events from a sender that is not a current listener are dropped, including
                // events that arrive after it was removed or after Stop cleared the list.
                if ((null == listener) || !mListeners.Contains(listener))
                    return;

                try
                {
                    switch (e.Type)
                    {
                        case ServerEventType.DataChannelData:
                            Route(listener, (MessageEventArgs)e);
                            break;
                        case ServerEventType.RegisterClientToAllChannels:
                            FileListener(listener);
                            // An empty filter matches every channel in ChannelFilterMatches; the
                            // check keeps it from being added twice.
                            if (!mChannelFilters[listener].Contains(string.Empty))
                                mChannelFilters[listener].Add(string.Empty);
                            break;
                        case ServerEventType.TargetNameReceived:
                            FileListener(listener);
                            // Every other listener whose filters allow it is told about the newly
                            // named target. The newcomer is excluded and gets the full list on the
                            // next lines instead.
                            SendTargetNotice(GameTalkMessage.ClientServerMessages.ConnectedTargetMessage, new Listener[] { listener }, listener);
                            List<Listener> connectedTargets = ConnectedTargets();
                            // Param decides whether the new target's own entry stays in the list
                            // it receives.
                            if (!(bool)e.Param)
                                connectedTargets.Remove(listener);
                            SendToListener(listener, CreateTargetNotice(GameTalkMessage.ClientServerMessages.ConnectedTargetsMessage, connectedTargets));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog("[TcpServer.ServerEventReceiver] exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
            }
        }

        #region Routing

        /// <summary>
        /// Delivers a message: to the server itself, to every client (*), every client but the
        /// sender (*!), only the client of a name (@.name), or to the clients whose name is the
        /// target or lies below it in dotted segments; each only on the channels it asked for.
        /// </summary>
        private void Route(Listener from, MessageEventArgs e)
        {
            // Messages with no target are dropped before logging.
            if (null == e.ToTarget)
                return;
            Listener.LogTraffic(LoggingEventType.LogMessageReceived, e.FromTarget, e.ToTarget, e.Message);

            if (string.Equals(e.ToTarget, GameTalkMessage.sGameTalkServerID, StringComparison.OrdinalIgnoreCase))
            {
                ProcessServerMessage(from, e.Message);
                return;
            }

            List<Listener> receivers = new List<Listener>();
            // The broadcast strings are compared exactly. Any other target that is not a
            // specific-name send is matched against the name tree, so "game" reaches listeners
            // filed at "game", "game.ui" and "game.ui.menu", but not "gamex".
            if (e.ToTarget == GameTalkMessage.sBroadcastToAllString)
                receivers.AddRange(mListeners);
            else if (e.ToTarget == GameTalkMessage.sBroadcastToAllExceptSelfString)
                receivers.AddRange(mListeners.Where(l => l != from));
            else if (e.SendOnlyToSpecificTarget)
                receivers.AddRange(mListeners.Where(l => l.TargetNameLowerCase == e.ToTargetLowerCase));
            else
                CollectFiledListeners(FindNode(e.ToTargetLowerArray, false), receivers);

            // A buffer open for the target's name holds the message while no client of that name
            // is connected; StopBuffering delivers it once one is.
            MessageBuffer buffer;
            // The message is held once here only when none of the receivers has exactly the
            // target's name. Receivers with that name are held for in Deliver instead.
            if (mBuffers.TryGetValue(e.ToTargetLowerCase, out buffer) && !receivers.Any(l => l.TargetNameLowerCase == e.ToTargetLowerCase))
                buffer.Hold(e.FromTarget, e.Message);

            foreach (Listener receiver in receivers)
            {
                // A receiver whose channel filters reject the message is skipped. So is a receiver
                // that e already records as sent to, which stops duplicates in the receiver list
                // or a second routing of the same args from reaching it twice.
                if (!ChannelFilterMatches(receiver, e.Message.ChannelId) || e.HasMessageBeenSent(receiver.UniqueName))
                    continue;
                // The receiver is recorded before sending, so the record exists even if the send
                // throws in Deliver.
                e.MessageHasBeenSent(receiver.UniqueName, receiver.TargetNameLowerCase);
                Deliver(e.FromTarget, receiver, e.Message);
            }
        }

        /// <summary>
        /// With filter "game.ui", the channels "game.ui" and "game.ui.menu" match. "game.uix" fails
        /// because the character after the prefix is not a dot. A listener with no entry or no
        /// filters matches nothing.
        /// </summary>
        private bool ChannelFilterMatches(Listener listener, string channel)
        {
            List<string> filters;
            if (!mChannelFilters.TryGetValue(listener, out filters))
                return false;
            foreach (string filter in filters)
            {
                if ((filter.Length == 0) || (channel == filter) ||
                    (channel.StartsWith(filter) && (channel.Length > filter.Length) && (channel[filter.Length] == '.')))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the message, or holds it while its target is buffering.
        /// </summary>
        private void Deliver(string sender, Listener receiver, GameTalkMessage message)
        {
            MessageBuffer buffer;
            // The buffer check uses the receiver's own name, not the message target. A broadcast
            // to a buffering client is held as well.
            if (mBuffers.TryGetValue(receiver.TargetNameLowerCase, out buffer))
            {
                buffer.Hold(sender, message);
                return;
            }
            try
            {
                // A failing send is only logged, so one broken receiver does not stop delivery to
                // the rest.
                receiver.SendMessage(sender, message, true);
            }
            catch (Exception e)
            {
                DebugLog("[TcpServer.Deliver] exception: " + e.Message);
            }
        }

        private void SendToListener(Listener receiver, GameTalkMessage message)
        {
            // Server replies and notices obey the receiver's channel filters like any routed
            // message.
            if (ChannelFilterMatches(receiver, message.ChannelId))
                Deliver(GameTalkMessage.sGameTalkServerID, receiver, message);
        }

        /// <summary>
        /// With create false, a missing segment returns null. CollectFiledListeners treats null as
        /// no receivers. With create true, the missing nodes are added along the path.
        /// </summary>
        private ChannelIndexedListeners FindNode(string[] segments, bool create)
        {
            ChannelIndexedListeners node = mRoot;
            if (null == segments)
                return null;
            foreach (string segment in segments)
            {
                ChannelIndexedListeners child;
                if (!node.mChildContainer.TryGetValue(segment, out child))
                {
                    if (!create)
                        return null;
                    child = new ChannelIndexedListeners();
                    node.mChildContainer.Add(segment, child);
                }
                node = child;
            }
            return node;
        }

        private static void CollectFiledListeners(ChannelIndexedListeners node, List<Listener> receivers)
        {
            if (null == node)
                return;
            // Gathers the listeners filed at this node and every node below it, depth first.
            receivers.AddRange(node.mListeners);
            foreach (ChannelIndexedListeners child in node.mChildContainer.Values)
                CollectFiledListeners(child, receivers);
        }

        /// <summary>
        /// Files the listener in the tree under its (lower case) name, out of its former place.
        /// </summary>
        private void FileListener(Listener listener)
        {
            UnfileListener(listener);
            // An empty name splits into one empty segment, so unnamed listeners are filed under a
            // child of the root keyed by the empty string.
            ChannelIndexedListeners node = FindNode(listener.TargetNameLowerCase.Split('.'), true);
            node.mListeners.Add(listener);
            // The filed name is kept so that a later unfile finds the old node even if the
            // listener's name has changed since.
            mFiledNames[listener] = listener.TargetNameLowerCase;
        }

        private void UnfileListener(Listener listener)
        {
            string filedName;
            if (!mFiledNames.TryGetValue(listener, out filedName))
                return;
            // Tree nodes are never removed, so an emptied node stays in place and simply collects
            // no receivers.
            ChannelIndexedListeners node = FindNode(filedName.Split('.'), false);
            if (null != node)
                node.mListeners.Remove(listener);
            mFiledNames.Remove(listener);
        }

        #endregion

        #region Messages to the server

        private void ProcessServerMessage(Listener from, GameTalkMessage message)
        {
            if (message.ChannelId == GameTalkMessage.sGameTalkServerPingID)
            {
                // A ping is answered straight to the sender without going through its channel
                // filters.
                from.SendMessage(GameTalkMessage.sGameTalkServerID, new GameTalkMessage("PING"), false);
                return;
            }
            if (message.ChannelId != GameTalkMessage.sClientMessageID)
                return;

            // The request is rebuilt from the message's buffer and read key by key. Keys that are
            // not exact names of ClientServerMessages are skipped, so unknown keys do not stop
            // later ones from being handled.
            GameTalkMessage request = new GameTalkMessage(message.GetBuffer());
            for (int i = 0; i < request.NumberOfKeys; i++)
            {
                string key = request.GetKey(i);
                if (!Enum.IsDefined(typeof(GameTalkMessage.ClientServerMessages), key))
                    continue;
                string content = request.GetContentAsString(i);
                switch ((GameTalkMessage.ClientServerMessages)Enum.Parse(typeof(GameTalkMessage.ClientServerMessages), key))
                {
                    case GameTalkMessage.ClientServerMessages.AddChannelFilter:
                        // A null content is ignored, and a filter already present is not added
                        // again.
                        if ((null != content) && !mChannelFilters[from].Contains(content))
                            mChannelFilters[from].Add(content);
                        break;
                    case GameTalkMessage.ClientServerMessages.RemoveChannelFilter:
                        mChannelFilters[from].Remove(content);
                        break;
                    case GameTalkMessage.ClientServerMessages.StartBuffering:
                    case GameTalkMessage.ClientServerMessages.StopBuffering:
                        {
                            // Buffering requests consume following keys. The next key is the
                            // target name, and an optional ClearBuffer key after it is used only
                            // if its content is "true" in any case. The loop index is advanced
                            // past both so they are not read as commands.
                            if (++i >= request.NumberOfKeys)
                                break;
                            string target = request.GetKey(i).ToLower();
                            bool clear = (i + 1 < request.NumberOfKeys) && (request.GetKey(i + 1) == GameTalkMessage.ClientServerMessages.ClearBuffer.ToString());
                            if (clear)
                                clear = string.Equals(request.GetContentAsString(++i), bool.TrueString, StringComparison.OrdinalIgnoreCase);
                            // For StartBuffering, the command key's content is the maximum count;
                            // StopBuffering ignores that content.
                            if (key == GameTalkMessage.ClientServerMessages.StartBuffering.ToString())
                                StartBuffering(target, content, clear);
                            else
                                StopBuffering(target, clear);
                        }
                        break;
                    case GameTalkMessage.ClientServerMessages.VersionRequest:
                        {
                            GameTalkMessage response = new GameTalkMessage(GameTalkMessage.sServerMessageID);
                            response.AddKeyContent(GameTalkMessage.ClientServerMessages.VersionResponse.ToString(), typeof(TcpServer).Assembly.GetName().Version.ToString());
                            SendToListener(from, response);
                        }
                        break;
                    case GameTalkMessage.ClientServerMessages.RegisteredTargetsRequest:
                        SendToListener(from, CreateTargetNotice(GameTalkMessage.ClientServerMessages.RegisteredTargetsResponse, mListeners.Where(l => l is RegisteredTcpSocket)));
                        break;
                    case GameTalkMessage.ClientServerMessages.GetAllConnections:
                        SendToListener(from, CreateTargetNotice(GameTalkMessage.ClientServerMessages.ConnectedTargetsMessage, ConnectedTargets()));
                        break;
                    case GameTalkMessage.ClientServerMessages.RegisteredTargetAddRequest:
                        {
                            // The key's binary content is deserialized as a Target. The stored
                            // configuration is updated first, then the live socket for that name.
                            Target target = (Target)new BinaryFormatter().Deserialize(new MemoryStream(request.GetContentAsBinary(i)));
                            bool added = Configuration.Instance.AddOrUpdateRegisteredTarget(target);
                            Listener registeredTcpSocket = AddOrUpdateRegisteredTarget(target);
                            GameTalkMessage response = CreateTargetNotice(GameTalkMessage.ClientServerMessages.RegisteredTargetAddResponse, new Listener[] { registeredTcpSocket });
                            // Key 0 of the notice carries an empty content from
                            // CreateTargetNotice. Here it is replaced by "True" or "False",
                            // telling whether the configuration added the target.
                            response.ModifyContent(0, GameTalkMessage.ClientServerMessages.RegisteredTargetAddResponse.ToString(), added.ToString());
                            SendToListener(from, response);
                        }
                        break;
                    case GameTalkMessage.ClientServerMessages.StartRepeatedSends:
                    case GameTalkMessage.ClientServerMessages.StopRepeatedSends:
                        {
                            // The key after the command names the target, and its binary content
                            // is the message bytes to repeat.
                            if (++i >= request.NumberOfKeys)
                                break;
                            string target = request.GetKey(i);
                            byte[] buffer = request.GetContentAsBinary(i);
                            // Any entry with the same target, compared without case, and the same
                            // bytes is removed first. Start therefore replaces an existing repeat
                            // instead of doubling it, and Stop removes it.
                            mRepeatedSends.RemoveAll(r => string.Equals(r.mTarget, target, StringComparison.OrdinalIgnoreCase) && r.mBuffer.SequenceEqual(buffer));
                            int frequency;
                            // The command key's content is the period in milliseconds. A value
                            // that does not parse or is zero or less leaves the repeat stopped.
                            if ((key == GameTalkMessage.ClientServerMessages.StartRepeatedSends.ToString()) && int.TryParse(content, out frequency) && (frequency > 0))
                                mRepeatedSends.Add(new RepeatedSend(from, from.TargetName, target, buffer, frequency));
                        }
                        break;
                }
            }
        }

        private void StartBuffering(string target, string maxCount, bool clear)
        {
            int max;
            // A count that does not parse means no limit. A count of zero or less keeps nothing,
            // since Hold then drops every message it enqueues.
            if (!int.TryParse(maxCount, out max))
                max = int.MaxValue;
            MessageBuffer buffer;
            // Starting again on an open buffer keeps its messages unless clear is set, and trims
            // them to the new count. With three held and a new count of 2, the oldest is dropped.
            if (!mBuffers.TryGetValue(target, out buffer))
            {
                buffer = new MessageBuffer();
                mBuffers.Add(target, buffer);
            }
            buffer.mMaxCount = max;
            if (clear)
                buffer.mMessages.Clear();
            while (buffer.mMessages.Count > buffer.mMaxCount)
                buffer.mMessages.Dequeue();
        }

        private void StopBuffering(string target, bool clear)
        {
            MessageBuffer buffer;
            if (!mBuffers.TryGetValue(target, out buffer))
                return;
            // The buffer is removed before delivering. Otherwise Deliver would find it again and
            // hold the messages instead of sending them.
            mBuffers.Remove(target);
            if (clear)
                return;
            foreach (KeyValuePair<string, GameTalkMessage> senderAndMessage in buffer.mMessages)
            {
                // Only listeners with exactly the buffered name get the held messages, in arrival
                // order and subject to their filters. With none connected, the messages are lost.
                foreach (Listener receiver in mListeners.Where(l => (l.TargetNameLowerCase == target) && ChannelFilterMatches(l, senderAndMessage.Value.ChannelId)))
                    Deliver(senderAndMessage.Key, receiver, senderAndMessage.Value);
            }
        }

        /// <summary>
        /// The targets with a connection that told their name.
        /// </summary>
        private List<Listener> ConnectedTargets()
        {
            // Listeners marked for deletion are left out even while they are still in mListeners
            // awaiting removal.
            return mListeners.Where(l => (l.TargetName.Length > 0) && l.Connected && !l.IsMarkedForDeletion).ToList();
        }

        /// <summary>
        /// A "Server Message" with the notice's key, then one key per target with content
        /// "platform:version".
        /// </summary>
        private static GameTalkMessage CreateTargetNotice(GameTalkMessage.ClientServerMessages notice, IEnumerable<Listener> targets)
        {
            GameTalkMessage message = new GameTalkMessage(GameTalkMessage.sServerMessageID);
            message.AddKeyContent(notice.ToString(), string.Empty);
            foreach (Listener target in targets)
                message.AddKeyContent(target.TargetName, target.PlatformName + ":" + target.Version);
            return message;
        }

        private void SendTargetNotice(GameTalkMessage.ClientServerMessages notice, IEnumerable<Listener> targets, Listener except)
        {
            GameTalkMessage message = CreateTargetNotice(notice, targets);
            // The list is copied before the loop runs.
            foreach (Listener listener in mListeners.ToArray())
            {
                if (listener != except)
                    SendToListener(listener, message);
            }
        }

        #endregion

        /// <summary>
        /// Makes a RegisteredTcpSocket for the target, or updates the one of that name.
        /// </summary>
        private Listener AddOrUpdateRegisteredTarget(Target target)
        {
            string ipAddress = target.IpAddress;
            // The DNS name is resolved when the target asks for it or has no stored address. The
            // resolved address is written back into the target.
            if (target.AutoResolveIp || string.IsNullOrEmpty(ipAddress))
                ipAddress = Network.ResolveIpAddress(target.DnsName);
            target.IpAddress = ipAddress;
            try
            {
                // True when the target points at this server's own port on a local address. If the
                // check throws, the flag keeps its previous value.
                target.SameIpAddressAndPortAsServer = (target.Port == mPort) && Network.IsLocalPcIpAddress(ipAddress);
            }
            catch { }

            // The address lookup above happens before the lock is taken, so a slow lookup does not
            // hold up routing.
            lock (mLock)
            {
                foreach (Listener listener in mListeners)
                {
                    RegisteredTcpSocket registeredTcpSocket = listener as RegisteredTcpSocket;
                    // Names are compared in lower case, so only one registered socket per name is
                    // updated.
                    if ((null != registeredTcpSocket) && (registeredTcpSocket.TargetNameLowerCase == target.NameLowerCase))
                    {
                        registeredTcpSocket.UpdateDetails(target);
                        return registeredTcpSocket;
                    }
                }
                // The new socket is given AddListener as a delegate and is not added to mListeners
                // here. A later call finds it only once it is in that list.
                return new RegisteredTcpSocket(target.Name, ipAddress, target.Port, target.Platform, this.AddListener, target.SameIpAddressAndPortAsServer);
            }
        }

        private class MessageBuffer
        {
            /// <summary>
            /// The limit set by StartBuffering; int.MaxValue means unbounded.
            /// </summary>
            public int mMaxCount = int.MaxValue;
            /// <summary>
            /// Each entry pairs the sender's name with the message, so the original sender is kept
            /// when StopBuffering delivers it.
            /// </summary>
            public Queue<KeyValuePair<string, GameTalkMessage>> mMessages = new Queue<KeyValuePair<string, GameTalkMessage>>();

            /// <summary>
            /// Holds the message, dropping the oldest ones past the count given to StartBuffering.
            /// </summary>
            public void Hold(string sender, GameTalkMessage message)
            {
                mMessages.Enqueue(new KeyValuePair<string, GameTalkMessage>(sender, message));
                while (mMessages.Count > mMaxCount)
                    mMessages.Dequeue();
            }
        }

        private class RepeatedSend
        {
            /// <summary>
            /// The frequency is in milliseconds, as used by PollThread.
            /// </summary>
            public RepeatedSend(Listener from, string sender, string target, byte[] buffer, int frequency)
            {
                mFrom = from;
                mSender = sender;
                mTarget = target;
                mBuffer = buffer;
                mFrequency = frequency;
            }
            /// <summary>
            /// The listener that requested the repeat, used as the routing source.
            /// </summary>
            public Listener mFrom;
            public string mSender;
            public string mTarget;
            public byte[] mBuffer;
            public int mFrequency;
            public DateTime mNextSend = DateTime.MinValue;
        }

        private int mPort = kDefaultPort;
        /// <summary>
        /// Volatile because the three threads read it without taking mLock.
        /// </summary>
        private volatile bool mActive = false;
        private TcpListener mTcpListener = null;
        private Thread mAcceptThread = null;
        private Thread mPollThread = null;
        private Thread mRegisteredTargetsThread = null;
        private ILogger mLogger = null;
        private ServerEventHandler mServerEventHandler = null;

        /// <summary>
        /// Guards every collection below. It is held by ServerEventReceiver, the repeat loop, and
        /// while queued messages are sent.
        /// </summary>
        private readonly object mLock = new object();
        private List<Listener> mListeners = new List<Listener>();
        private ChannelIndexedListeners mRoot = new ChannelIndexedListeners();
        /// <summary>
        /// Holds the name each listener was filed under in the tree; only filed listeners have an
        /// entry.
        /// </summary>
        private Dictionary<Listener, string> mFiledNames = new Dictionary<Listener, string>();
        /// <summary>
        /// Holds each listener's channel prefixes; an empty string stands for all channels.
        /// </summary>
        private Dictionary<Listener, List<string>> mChannelFilters = new Dictionary<Listener, List<string>>();
        /// <summary>
        /// Open buffers keyed by lower case target name.
        /// </summary>
        private Dictionary<string, MessageBuffer> mBuffers = new Dictionary<string, MessageBuffer>();
        private List<RepeatedSend> mRepeatedSends = new List<RepeatedSend>();
    }
}
