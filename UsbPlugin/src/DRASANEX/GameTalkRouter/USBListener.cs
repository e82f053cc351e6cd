using System;
using DRASANEX.GameTalkMessages;
using DRASANEX.USBSockets;
using DRASANEX.USBSockets.iOS;
using System.Threading;

namespace DRASANEX.GameTalkRouter
{
    public class USBListener : Listener
    {
        protected DRASANEX.USBSockets.iOS.Client mClientSocket;
        protected string mUuid = string.Empty;
        protected string mDeviceName = string.Empty;
        Thread mClientConnectThread;
        int mPort = 9876;

        public override bool Connected
        {
            get
            {
                return (mClientSocket != null) && mClientSocket.Connected;
            }
        }

        public override string RemoteEndPoint
        {
            get
            {
                // For example, device "abc" on the default port gives "abc:9876".
                return mUuid + ":" + mPort;
            }
        }

        public USBListener(String uuid)
        {
            mUuid = uuid;
            mClientSocket = new DRASANEX.USBSockets.iOS.Client();
            mClientSocket.Initialize(uuid);
            // The connect thread starts before DeviceName is read, so the first connection attempt
            // can run while the constructor is still finishing.
            mClientConnectThread = new System.Threading.Thread(ConnectionThread);
            mClientConnectThread.Name = "USBConnect";
            mClientConnectThread.Start();
            mDeviceName = mClientSocket.DeviceName;
        }

        public override void OnReceiptOfConnectorsName(bool sendTargetTheirName)
        {
            // Disambiguate the name we were originally given, if applicable
            if(!string.IsNullOrEmpty(mUniqueName))
            {
                // For example, a target name "phone" with unique name "2" becomes "phone.2".
                mTargetName += "." + mUniqueName;
            }

            // Then call the base method to finish the connection process
            base.OnReceiptOfConnectorsName(sendTargetTheirName);
        }

        /**********************************************************
         * PROPERTY OVERRIDES
         */
        public override bool IsMarkedForDeletion
        {
            set
            {
                mProcessDataFromWire = !value;

            }
            get
            {
                return !mProcessDataFromWire;
            }
        }

        public string DeviceId
        {
            get
            {
                return mUuid;
            }
        }

        /****
         * EVENT DIRECTED METHODS
         */
        protected void ConnectionThread()
        {
            // The loop ends only on interruption or a null socket. Any other exception is
            // swallowed, and the next pass retries after the sleep.
            while (true)
            {
                try
                {
                    // The socket is set to null by KillThisConnectionsThreads, so this is the
                    // normal way out once the listener is torn down.
                    if (mClientSocket == null)
                    {
                        break;
                    }
                    // Reader threads start only here, after a connection succeeds, so
                    // StartReaderThreads below is left empty.
                    if (mClientSocket.Connected == false)
                    {
                        // they aren't connected, so we have to try to connect
                        if (mClientSocket.TryConnect(mPort))
                        {
                            // handles the opening message of swapping names (names
                            // now have a unique versions of themselves)
                            OnSuccessfulConnection();
                            // here we spin up an incoming data reader thread
                            base.StartReaderThreads();
                        }
                    }
                    // sleep a little so we aren't constantly
                    // trying to acquire a connection 
                    Thread.Sleep(1000);

                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    break;
                }
                catch
                {
                    // there were some errors...
                }
            }
        }

        public override void Poll()
        {
            // The override of ShutdownAndMarkForDeletion in this class does nothing, so the base
            // version is called explicitly.
            if (mClientSocket == null)
            {
                // There was a major error.  Mark this listener for deletion...
                base.ShutdownAndMarkForDeletion();
            }
            else
            {
                // While disconnected nothing is polled, and the connect thread keeps retrying in
                // the background.
                if (mClientSocket.Connected)
                {
                    // poll the client...
                    base.Poll();
                }
            }
        }
        
        protected override void ShutdownAndMarkForDeletion()
        {
        }

        public override void StartReaderThreads()
        {
            // noop here...
            // the reader threads get launched when the connection is 
            // established
        }

        /****
         * EXCHANGE METHODS
         */
        protected override void SendData(byte[] buffer, int offset, int size, GameTalkMessage message)
        {
            int sent = mClientSocket.Send(buffer, offset, size);
            // Zero bytes sent for a non-empty buffer counts as a lost device. An empty send never
            // triggers this.
            if (sent == 0 && size > 0)
            {
                // we are no longer connected for some reason
                // close the socket so we can reconnect
                mClientSocket.Close();
                OnDisconnection();
                base.KillThisConnectionsThreads();
            }
        }
        protected override int ReceiveData(byte[] buffer, int offset, int size)
        {
            int ret = mClientSocket.Receive(buffer, offset, size);
            // A negative result means the link is gone. Returning 0 keeps the caller from using a
            // negative count.
            if (ret < 0)
            {
                OnDisconnection();
                mClientSocket.Close();
                base.KillThisConnectionsThreads();
                return 0;
            }
            return ret;
        }

        public override void KillThisConnectionsThreads()
        {
            if (mClientConnectThread != null)
            {
                // Interrupt wakes the connect loop from its one-second sleep, which ends it
                // through the ThreadInterruptedException case. If it hasn't stopped within a
                // second, it is aborted.
                mClientConnectThread.Interrupt();
                bool joined = mClientConnectThread.Join(1000);
                if(!joined)
                {
                    mClientConnectThread.Abort();
                }
                mClientConnectThread = null;
            }

            // Setting the socket to null afterwards also makes Poll and the connect loop treat
            // this listener as finished.
            if (mClientSocket != null)
            {
                OnDisconnection();
                base.ShutdownAndMarkForDeletion();

                mClientSocket.Close();
                mClientSocket.Dispose();
                mClientSocket = null;
            }
            base.KillThisConnectionsThreads();
        }
    }
}
