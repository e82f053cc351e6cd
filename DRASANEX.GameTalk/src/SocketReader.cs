using System;
using System.Net.Sockets;
using System.Threading;

namespace DRASANEX.GameTalk
{
    /// <summary>
    /// Reads the server's packets, [int32 payload length][payload], from the connection's socket
    /// and hands each complete packet, length prefix included, to Connection.PacketWriteBuffer.
    /// </summary>
    internal class SocketReader
    {
        private const int       ReadBufferSize  = 64 * 1024;

        private Connection      mConnection     = null;
        private Byte []         mHeader         = new Byte[4];
        private int             mHeaderCount    = 0;
        private Byte []         mPacket         = null;         // The packet being filled, prefix included.
        private int             mPacketCount    = 0;

        public SocketReader(Connection connection)
        {
            mConnection = connection;
        }

        /// <summary>
        /// Drops a packet left half read, e.g. by a read that failed part way.
        /// </summary>
        public void ClearCurrentMessageState()
        {
            mHeaderCount = 0;
            mPacket = null;
            mPacketCount = 0;
        }

        /// <summary>
        /// Blocks for data and keeps reading until no packet is left half read, so every call
        /// ends on a packet boundary. Throws when the server has closed the socket.
        /// </summary>
        public void ReceiveData(ref Byte [] readBuffer)
        {
            if (readBuffer == null)
                readBuffer = new Byte[ReadBufferSize];

            do
            {
                int bytesRead = mConnection.Client.Receive(readBuffer);
                if (bytesRead <= 0)
                {
                    // Closing our end makes Connected false, so the next Send builds a new connection.
                    mConnection.Client.Close();
                    throw new SocketException((int)SocketError.ConnectionReset);
                }

                ParseData(readBuffer, bytesRead);
            }
            while (mHeaderCount > 0 || mPacket != null);
        }

        private void ParseData(Byte [] data, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                if (mPacket == null)
                {
                    int headerBytes = Math.Min(mHeader.Length - mHeaderCount, count - offset);
                    Buffer.BlockCopy(data, offset, mHeader, mHeaderCount, headerBytes);
                    mHeaderCount += headerBytes;
                    offset += headerBytes;
                    if (mHeaderCount < mHeader.Length)
                        break;

                    mPacket = new Byte[mHeader.Length + BitConverter.ToInt32(mHeader, 0)];
                    Buffer.BlockCopy(mHeader, 0, mPacket, 0, mHeader.Length);
                    mPacketCount = mHeader.Length;
                    mHeaderCount = 0;
                }

                int packetBytes = Math.Min(mPacket.Length - mPacketCount, count - offset);
                Buffer.BlockCopy(data, offset, mPacket, mPacketCount, packetBytes);
                mPacketCount += packetBytes;
                offset += packetBytes;

                if (mPacketCount == mPacket.Length)
                {
                    lock (mConnection.PacketWriteBuffer)
                    {
                        mConnection.PacketWriteBuffer.Add(mPacket);
                        Monitor.Pulse(mConnection.PacketWriteBuffer);
                    }
                    mPacket = null;
                    mPacketCount = 0;
                }
            }
        }
    }
}
