using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DRASANEX.GameTalk
{
    public class Connection : TcpClient
    {
        public enum ConnectionResult
        {
            NotConnected,
            NotAcknowledge,
            Failed,
            Success
        }

        public delegate void MessageReceivedDelegate(Byte[] buffer);
        private event MessageReceivedDelegate mMesssageReceivedHandler;

        internal new Boolean Connected
        {
            get
            {
                if (Client != null)
                    return Client.Connected;
                return false;
            }
        }

        private void Init(MessageReceivedDelegate messageReceived)
        {
			mReceiveCallback = messageReceived;
            if (mReceiveCallback != null)
				mMesssageReceivedHandler += mReceiveCallback;

			// Lingering is turned off so Close does not wait to flush unsent data.
			LingerState = new LingerOption(false, 0);
            // Nagle is turned off so small messages are sent at once rather than coalesced.
            NoDelay = true;

            // The reader gets this instance, and its decoded packets are expected to land in
            // PacketWriteBuffer, which is locked on mPacketWriteBuffer.
            mSocketReader = new SocketReader(this);
        }

        private void InitThreads()
        {
            mReadThread = new Thread(ReadThread);
            mReadThread.Name = "Client read thread";
            mReadThread.Start();

            mProcessThread = new Thread(ProcessBufferedData);
            mProcessThread.Name = "Client process thread";
            mProcessThread.Start();
        }

		private String	mHost			= string.Empty;
		private int		mPort			= -1;

        private bool                                                mReadThreadEnabled		= true;
		private Thread												mReadThread				= null;
		private Thread												mProcessThread			= null;
        private MessageReceivedDelegate                             mReceiveCallback		= null;
        private SocketReader                                        mSocketReader			= null;
        private List<Byte []>                                       mPacketWriteBuffer		= new List<Byte []>();		// Our write buffer from our socket reader threads for clients. 

        public Connection(MessageReceivedDelegate messageReceived)
        {
            Init(messageReceived);
            InitThreads();
        }

        /// <summary>
        /// With multiThreaded false, no threads are started and the caller must drive receiving
        /// through Poll.
        /// </summary>
        public Connection(MessageReceivedDelegate messageReceived, bool multiThreaded)
        {
            Init(messageReceived);
            if (multiThreaded)
                InitThreads();
        }

        public new void Close()
        {
            // NetworkStream unblocking mechanism - set this flag to false before unblocking all of
            // the ongoing methods (the only ones we ever need to worry about are the conditional
            // wait (PullPacketsFromWriteBufferToReadBuffer) and the un-timeoutable call to stream.Read).
            mReadThreadEnabled = false;

            // Unsubscribe from our delegate message.
			if (mReceiveCallback != null)
				mMesssageReceivedHandler -= mReceiveCallback;

            // Wake the conditional wait method.
            lock (mPacketWriteBuffer)
            {
                Monitor.Pulse(mPacketWriteBuffer);
            }

            // Close our socket.
			if (mReadThread != null && mReadThread.IsAlive)
			{
				// Shutdown, then Disconnect and Close, so a read thread blocked in the stream Read
				// is released.
				if (Client.Connected)
				{
					// Using shutdown/disconnect(true)/close. We have been unable to find another way to fully close the socket connectivity without this.
					try
					{
						Client.Shutdown(SocketShutdown.Both);
						Client.Disconnect(true);
						Client.Close();
					}
					catch (ObjectDisposedException)
					{
						// The reader closed the socket as the server ended the connection.
					}
				}
				// Each thread gets 50 ms to finish after being woken. After that it is aborted, so
				// callbacks may be cut off during Close.
				if (!mReadThread.Join(50))
				{
					Debug.WriteLine("mReadThread.Join timed out");
					mReadThread.Abort();
				}
			}

			if (mProcessThread != null && mProcessThread.IsAlive)
			{
				if (!mProcessThread.Join(50))
				{
					Debug.WriteLine("mProcessThread.Join timed out");
					mProcessThread.Abort();
				}
			}

            // This runs last so the base client is disposed only after both threads have stopped
            // using Client.
            base.Close();
        }

        /// <summary>
        /// Dispose, and Close through a TcpClient reference, stop the threads as Close does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && mReadThreadEnabled)
                Close();
            base.Dispose(disposing);
        }

        public new ConnectionResult Connect(String host, int port)
        {
            ConnectionResult result = ConnectionResult.Failed;

            try
            {
                // A new connect is made only if the socket is down or the host or port changed;
                // a socket still connected to the old host or port is disconnected first.
                // Calling again with the same target while connected is a no-op and returns
                // Success.
                if (!Client.Connected || !host.Equals(mHost) || port != mPort)
                {
                    if (Client.Connected)
                    {
                        Client.Disconnect(true);
                        Active = false;
                    }
                    base.Connect(host, port);

                    mHost = string.Copy(host);
					mPort = port;

					result = ConnectionResult.Success;
				}
                else if (Client.Connected)
                {
                    result = ConnectionResult.Success;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                result = ConnectionResult.NotConnected;
            }

            return result;
        }

        #region Sending and receiving

		public ConnectionResult Send(Byte [] buffer)
        {
            ConnectionResult result = ConnectionResult.Failed;

            // mHost and mPort are set only by a successful Connect, so before that every Send
            // reports NotConnected.
            if (mHost.Length <= 0 || mPort <= 0)
                return ConnectionResult.NotConnected;

            try
            {
                if (CanWrite)
                {
                    // http://msdn.microsoft.com/en-us/library/z2atyzze.aspx
                    // http://msdn.microsoft.com/en-us/library/3y297cfx.aspx
                    var bytesSent = Client.Send(buffer);

                    // Socket.Send may accept only part of the buffer, so it is re-sent from the
                    // offset until every byte is out.
                    while (bytesSent < buffer.Length)
                    {
                        bytesSent += Client.Send(buffer, bytesSent, buffer.Length - bytesSent, SocketFlags.None);
                    }

                    result = ConnectionResult.Success;
                }
                else
                {
                    // A timeout of -1 blocks until the socket is writable or errors. CanWrite also
                    // blocks forever, so this branch is reached only when the poll returns false.
                    if (Client.Poll(-1, SelectMode.SelectError))
                        Debug.Assert(false, "Client error!");
                    else
                        Debug.Assert(false, "Client could not write!");
                }
            }
			catch (ObjectDisposedException e)
			{
				Trace.WriteLine(e.Message);
				result = ConnectionResult.NotConnected;
			}
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                result = ConnectionResult.Failed;
            }

            return result;
        }

        private void DebugLog(String message)
        {
            Trace.WriteLine(message);
        }

        private Boolean CanWrite
        {
            get { return Client.Poll(-1, SelectMode.SelectWrite); }
        }
        #endregion

        /// <summary>
        /// Shared with the reader. Callers must lock on the returned list and pulse it after
        /// adding, or the process thread stays in its wait.
        /// </summary>
        internal List<Byte []> PacketWriteBuffer
        {
            get { return mPacketWriteBuffer; }
        }

        private List<Byte []> PullPacketsFromWriteBufferToReadBuffer()
        {
            List<Byte []> localPacketWriteBuffer = null;

            try
            {
                lock (mPacketWriteBuffer)
                {
                    // If there are no packets, our read thread is still enabled and a process thread
                    // runs, wait for a signal; a single-threaded poll has nobody to signal it.
                    if (mPacketWriteBuffer.Count == 0 && mReadThreadEnabled && mProcessThread != null)
                        Monitor.Wait(mPacketWriteBuffer);

                    // If our thread is supposed to die.
					if (!mReadThreadEnabled)
						return null;

                    // The packets are copied out and cleared under the lock, so callbacks run
                    // outside it and never block the reader thread from adding packets.
                    localPacketWriteBuffer = mPacketWriteBuffer.GetRange(0, mPacketWriteBuffer.Count);
                    mPacketWriteBuffer.Clear();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
                Thread.Sleep(5);
            }

            return localPacketWriteBuffer;
        }

        private void ProcessPacketsFromReadBuffer(Byte [] packetReadBuffer)
        {
			// Our file is all set up in a valid buffer. Read out our packets.
			MemoryStream mStream = null;
			BinaryReader binaryReader = null;
			try
            {
				mStream = new MemoryStream(packetReadBuffer);
				binaryReader = new BinaryReader(mStream);

				// Each entry is one packet: a 4-byte little-endian length prefix, then the
				// payload. For example, 05 00 00 00 followed by five bytes yields a five-byte
				// callback.
				int length = binaryReader.ReadInt32();
				Debug.Assert(length != 0, "How can we have a zero length GameTalkMessage?");
				// ReadBytes returns fewer bytes than asked for if the buffer is short. A prefix of
				// zero or a truncated buffer gives an empty array, and empty data is never passed
				// to the handler.
				Byte[] data = binaryReader.ReadBytes(length);
				if (data.Length > 0)
				{
					if (mMesssageReceivedHandler != null)
					{
						mMesssageReceivedHandler(data);
					}
				}

			}
			catch (Exception e)
			{
				Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
				Thread.Sleep(5);
			}
			finally
			{
				if (binaryReader != null)
				{
					binaryReader.Close();
					binaryReader = null;
				}

				if (mStream != null)
				{
					mStream.Close();
					mStream = null;
				}
			}
		}

        private void ProcessBufferedData()
        {
            while (mReadThreadEnabled)
            {
                List<Byte []> packetReadBuffer = PullPacketsFromWriteBufferToReadBuffer();

                // A null result means shutdown or a caught exception. The loop condition then
                // decides whether to keep going.
                if (packetReadBuffer == null) 
                    continue;

                foreach (Byte [] pBuff in packetReadBuffer)
                {
                    ProcessPacketsFromReadBuffer(pBuff);
                }
            }
        }

        private void ReadThread()
        {
            Byte [] packetReadBuffer = null;

            while (mReadThreadEnabled)
            {
                try
                {
                    mSocketReader.ReceiveData(ref packetReadBuffer);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("exception: " + e.Message + Environment.NewLine + e.StackTrace);
                    // The short sleep keeps a loop that fails every time from spinning the CPU.
                    Thread.Sleep(5);
                }
            }
        }

#region Single threaded polling
        public void PollBufferedData()
        {
            List<Byte []> packetReadBuffer = PullPacketsFromWriteBufferToReadBuffer();

            if (packetReadBuffer == null)
                return;

            foreach (Byte [] pBuff in packetReadBuffer)
            {
                ProcessPacketsFromReadBuffer(pBuff);
            }
        }

        public int NumPacketsToProcessFromWriteBuffer()
        {
            lock (mPacketWriteBuffer)
            {
                return mPacketWriteBuffer.Count;
            }
        }

        public void Poll()
        {
            Byte [] packetReadBuffer = null;
            // Clear out any lingering connectivity information.
            mSocketReader.ClearCurrentMessageState();

            // Parse out all available packets.
            while (Client.Available > 0)
                mSocketReader.ReceiveData(ref packetReadBuffer);


            if (NumPacketsToProcessFromWriteBuffer() > 0)
                PollBufferedData();
        }

#endregion
    }
}
