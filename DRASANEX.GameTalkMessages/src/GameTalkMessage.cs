using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace DRASANEX.GameTalkMessages
{
    /// <summary>
    /// This class is a wrapper around the serialization and deserialization of a potentially complex collection of keys and contents.
    /// The data is stored in the message as a serialized byte array.
    /// Each piece of data in the message will have a key that identifies it by name.  The intent is to be able to provide a data context
    /// that is meaningful to users that are familiar with the system.
    /// </summary>
    public class GameTalkMessage
    {
        private enum Endian : int
        {
            LittleEndian = 0x00,
            BigEndian    = 0x80
        }

        public enum ClientServerMessages : int
        {
            // NOTE:
            // It is intended that GameTalkServer should NEVER drive any of the following
            // messages, the only purpose for them is to allow clients to configure GameTalkServer
            // where 'configure' can be thought of as to allow a client some control over
            // how and what GameTalkServer does in general, such as change the name of the
            // connection on the UI, or to add a filter etc.

            StartBuffering              = 0x0000,       // Start buffering data for the sender.  Pending buffered data will be delivered when buffering is disabled.
            StopBuffering               = 0x0001,       // Stop buffering data for the sender.  Will start receiving data right away.
            ClearBuffer                 = 0x0002,       // Clear the buffered data for this sender.

            VersionRequest              = 0x0003,       // Ask the remote side for their version.
            VersionResponse             = 0x0004,       // Response from a remote side that has been asked for their version.

            RegisteredTargetsRequest    = 0x0005,       // Ask for a list of registered targets.
            RegisteredTargetsResponse   = 0x0006,       // Response from a list of registered targets.

            ConnectedTargetsMessage     = 0x0007,       // Sent on connection, informing us of all the remote targets that are already connected, the data in the message is SenderID (possibly my ID as well).
            ConnectedTargetMessage      = 0x0008,       // Sent when a remote target establishes a connection with GameTalkServer, this is broadcast to all others the remove target that has just connected.
            DisconnectedTargetMessage   = 0x0009,       // Sent when a remote target disconnects from GameTalkServer, this is broadcast to all others.

            // These messages allow the client to configure what types of messages the client wants.
            // The keyed data should be the name of the octal, the intent being that messages that match
            // the criteria of specified octals will be passed through wherever not excluded.

            AddChannelFilter            = 0x000A,       // Add a channel name or a Senderid that this client will receive messages for.
            RemoveChannelFilter         = 0x000B,       // Remove the notifications for the specified channel.

            UpdateTargetName            = 0x000C,       // Update the name on a given client.

            GetAllConnections           = 0x000D,       // Explicitly request an update of who all is connected. Ths is necessary if the client does not want to send 'non-specific' message which would normally automatically cause this message to be resent.

            StartRepeatedSends          = 0x000E,       // All of the game messages until a given sender has its send count will be 'resent' that number of times.
            StopRepeatedSends           = 0x000F,       // All of the game messagse until a given sender has its send count will be 'resent' that number of times.

            SecureTrust                 = 0x0010,       // Make sure that the other message has communicated a shared secret.
            SecureTrustStartApp         = 0x0011,       // Client is starting an application that needs to be signed with appropriate key on the client side.

            RegisteredTargetAddRequest  = 0x0012,       // Request for registering a target
            RegisteredTargetAddResponse = 0x0013,       // Response to a registering target request

            RegisteredTargetRemoveRequest  = 0x0014,    // Request for unregistering a target
            RegisteredTargetRemoveResponse = 0x0015,    // Response to an unregistering target request
        }

        public enum InternalType : int
        {
            /// <summary>
            /// This chunk type can only be sent by GameTalkServerCore.  It will fill in the sender id of the client that sent
            /// the message.  This will never be sent by a client.
            /// </summary>
            Sender = 0x40, // 64 decimal
            SynchroId = 0x41,
        }

        /// <summary>
        /// These are the types that make up a GameTalkMessage.
        /// </summary>
        public enum Format : int
        {
            String              = 0x00000000,
            Binary              = 0x00000001,
            Serialized          = 0x00000002,
            GameTalkMessage     = 0x00000003,

            Char                = 0x00000004,
            Int8                = 0x00000005,
            UInt8               = 0x00000006,

            Int16               = 0x00000007,
            UInt16              = 0x00000008,

            Int32               = 0x00000009,
            UInt32              = 0x0000000a,

            Int64               = 0x0000000b,
            UInt64              = 0x0000000c,

            Float               = 0x0000000d,
            Double              = 0x0000000e,

            Decimal             = 0x0000000f,

            Reserved1           = 0x00000010,
            Reserved2           = 0x00000012,
        }

        /// <summary>
        /// This local class is for maintaining the keys and their contents in a strongly typed fashion.
        /// </summary>
        private class KeyContent
        {
            public string Key = String.Empty;
            public Format Type = Format.String;
            public object Content = null;
            public bool IsLittleEndian = false;
            public Format TypeCode = Format.String;
            public int TypeSize = 0;

            public KeyContent(string key, Format type, object content, bool isLittleEndian, Format typeCode, int typeSize)
            {
                Type = type;
                Key = key;
                Content = content;
                IsLittleEndian = isLittleEndian;

                TypeCode = typeCode;
                TypeSize = typeSize;
            }

            public override string ToString()
            {
                if (Type == Format.String)
                    return (string)Content;
                else
                    return "Binary Data (0xffff)";
            }
        }

        /// <summary>
        /// Number of keys in this message.
        /// </summary>
        public int NumberOfKeys
        {
            get { if (mWholeMessageByteArray != null) return (int)mNumKeys; else return mKeysContents.Count; }
        }

        /// <summary>
        /// Channel for which messages are to be sent to GameTalkServer.
        /// </summary>
        public const string sGameTalkServerID = "GameTalkServer";

        /// <summary>
        /// Channel this client can get messages from GameTalkServer (act as listener).
        /// </summary>
        public const string sClientMessageID = "Client Message";

        /// <summary>
        /// Channel this remote target will receive messages on GameTalkServer.
        /// </summary>
        public const string sServerMessageID = "Server Message";

        /// <summary>
        /// Channel for which processess will send ping.
        /// </summary>
        public const string sGameTalkServerPingID = "GameTalkServer.PING";

        /// <summary>
        /// Synchronous GameTalk channel.
        /// </summary>
        public const string sSyncMessageChannel = "GameTalk.Synchronous";

        /// <summary>
        /// Synchronous GameTalk channel for reply messages.
        /// </summary>
        public const string sSynchroResponseMessageID = "GameTalk.SynchroResponse";

        /// <summary>
        /// Channel for synchronous message send errors.
        /// </summary>
        public const string sSynchronousGameTalkIssue = "SynchronousGameTalkIssue";

        /// <summary>
        /// The key that will be used to specify the target platform of a particular target.
        /// </summary>
        public const string sPlatformKeywordMessage = "gametalk.config.platform";

        /// <summary>
        /// The key that will be used to specify the target version of a particular target.
        /// </summary>
        public const string sVersionKeywordMessage = "gametalk.config.version";

        /// <summary>
        /// '*' message ID.
        /// </summary>
        public const string sBroadcastToAllString = "*";

        /// <summary>
        /// '*!' message ID.
        /// </summary>
        public const string sBroadcastToAllExceptSelfString = "*!";

        /// <summary>
        /// '@' message ID.
        /// </summary>
        public const string sSendOnlyToSpecificTargetString = "@";

        protected string mChannelId = String.Empty;
        public string ChannelId
        {
            get
            {
                return mChannelId;
            }
            set
            {
                mChannelId = value;
            }
        }

        List<KeyContent> mKeysContents = new List<KeyContent>();

        byte[] mWholeMessageByteArray = null;   // Buffer from a constructor.

        uint mNumKeys = 0;                      // Only used when the message has not been fully parsed.

        protected string mSender = null;

        private bool mSenderAssigned = false;   // Set once the sender chunk has been added through AddChunkData.

        /// <summary>
        /// The sender of this GameTalk message.  This is filled in by GameTalkServerProxy.
        /// </summary>
        public string Sender
        {
            get { return mSender; }
        }

        /// <summary>
        /// If a GameTalk message is doing a non-streaming deserialization (where we just peak at the message enough to know
        /// where to forward it) we will have bits and pieces of the message that we haven't parsed due to our early abort.
        /// This is actually pretty rare.  We typically only do an early abort if we're looking at the channel.  If we need to
        /// introspect any of the keys, we end up doing a full parse of the message.
        /// </summary>
        private byte[] mLeftOvers = null;

        /// <summary>
        /// Just creates a message.
        /// </summary>
        public GameTalkMessage(string channelId)
        {
            Debug.Assert(null!= channelId);
            
            mChannelId = channelId;
        }

        private byte[] SwapBytes(byte[] byteArray, int index, int count, Endian endian)
        {
            if (BitConverter.IsLittleEndian == (Endian.LittleEndian == endian))
                return byteArray;

            byte[] returnBytes = new byte[byteArray.Length];

            int offset = 1;
            for (int i = index; i < index + count; i++, offset++)
            {
                returnBytes[i] = byteArray[index + count - offset];
            }

            return returnBytes;
        }

        private object Deserialize(Format typeCode, byte[] contentBytes, Endian endian)
        {
            object returnObject = contentBytes;

            try
            {
                if (Format.Float == typeCode)
                {
                    if (4 == contentBytes.Length)
                        returnObject = BitConverter.ToSingle(SwapBytes(contentBytes, 0, 4, endian), 0);
                    else if (contentBytes.Length > 4)
                    {
                        List<float> values = new List<float>();
                        for (int i = 0; i < contentBytes.Length; i += 4)
                        {
                            values.Add(BitConverter.ToSingle(SwapBytes(contentBytes, i, 4, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.Double == typeCode)
                {
                    if (8 == contentBytes.Length)
                        returnObject = BitConverter.ToDouble(SwapBytes(contentBytes, 0, 8, endian), 0);
                    else if (contentBytes.Length > 8)
                    {
                        List<double> values = new List<double>();
                        for (int i = 0; i < contentBytes.Length; i += 8)
                        {
                            values.Add(BitConverter.ToDouble(SwapBytes(contentBytes, i, 8, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.Int8 == typeCode)
                {
                    if (1 == contentBytes.Length)
                        returnObject = ((sbyte)contentBytes[0]);
                    else if (contentBytes.Length > 1)
                    {
                        List<sbyte> values = new List<sbyte>();
                        for (int i = 0; i < contentBytes.Length; i += 1)
                        {
                            values.Add((sbyte)contentBytes[i]);
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.UInt8 == typeCode)
                {
                    if (1 == contentBytes.Length)
                    {
                        returnObject = contentBytes[0];
                    }
                    else if (contentBytes.Length > 1)
                    {
                        returnObject = contentBytes;
                    }
                }
                else if (Format.Int16 == typeCode)
                {
                    if (2 == contentBytes.Length)
                        returnObject = BitConverter.ToInt16(SwapBytes(contentBytes, 0, 2, endian), 0);
                    else if (contentBytes.Length > 2)
                    {
                        List<Int16> values = new List<Int16>();
                        for (int i = 0; i < contentBytes.Length; i += 2)
                        {
                            values.Add(BitConverter.ToInt16(SwapBytes(contentBytes, i, 2, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.UInt16 == typeCode)
                {
                    if (2 == contentBytes.Length)
                        returnObject = BitConverter.ToUInt16(SwapBytes(contentBytes, 0, 2, endian), 0);
                    else if (contentBytes.Length > 2)
                    {
                        List<UInt16> values = new List<UInt16>();
                        for (int i = 0; i < contentBytes.Length; i += 2)
                        {
                            values.Add(BitConverter.ToUInt16(SwapBytes(contentBytes, i, 2, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.Int32 == typeCode)
                {
                    if (4 == contentBytes.Length)
                        returnObject = BitConverter.ToInt32(SwapBytes(contentBytes, 0, 4, endian), 0);
                    else if (contentBytes.Length > 4)
                    {
                        List<Int32> values = new List<Int32>();
                        for (int i = 0; i < contentBytes.Length; i += 4)
                        {
                            values.Add(BitConverter.ToInt32(SwapBytes(contentBytes, i, 4, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.UInt32 == typeCode)
                {
                    if (4 == contentBytes.Length)
                        returnObject = BitConverter.ToUInt32(SwapBytes(contentBytes, 0, 4, endian), 0);
                    else if (contentBytes.Length > 4)
                    {
                        List<UInt32> values = new List<UInt32>();
                        for (int i = 0; i < contentBytes.Length; i += 4)
                        {
                            values.Add(BitConverter.ToUInt32(SwapBytes(contentBytes, i, 4, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.Int64 == typeCode)
                {
                    if (8 == contentBytes.Length)
                        returnObject = BitConverter.ToInt64(SwapBytes(contentBytes, 0, 8, endian), 0);
                    else if (contentBytes.Length > 8)
                    {
                        List<Int64> values = new List<Int64>();
                        for (int i = 0; i < contentBytes.Length; i += 8)
                        {
                            values.Add(BitConverter.ToInt64(SwapBytes(contentBytes, i, 8, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.UInt64 == typeCode)
                {
                    if (8 == contentBytes.Length)
                        returnObject = BitConverter.ToUInt64(SwapBytes(contentBytes, 0, 8, endian), 0);
                    else if (contentBytes.Length > 8)
                    {
                        List<UInt64> values = new List<UInt64>();
                        for (int i = 0; i < contentBytes.Length; i += 8)
                        {
                            values.Add(BitConverter.ToUInt64(SwapBytes(contentBytes, i, 8, endian), i));
                        }

                        returnObject = values.ToArray();
                    }
                }
                else if (Format.GameTalkMessage == typeCode)
                {
                    returnObject = new GameTalkMessage(contentBytes);
                }
            }
            catch
            {
                // Nothing to do - just leave the returnObject as contentBytes (default).
            }

            return returnObject;
        }
        /// <summary>
        /// This constructor is used when parsing incoming messages because incoming messages will be in the form of a byte[].
        /// When parseEntireMessage is false only the channel and the number of keys are read and the whole buffer is kept as is.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="parseEntireMessage"></param>
        public GameTalkMessage(byte[] buffer, bool parseEntireMessage)
        {
            if (!parseEntireMessage)
            {
                using (System.IO.MemoryStream ms = new MemoryStream(buffer))
                {
                    using (System.IO.BinaryReader reader = new BinaryReader(ms))
                    {
                        try
                        {
                            mChannelId = ReadString(reader);
                            mNumKeys = reader.ReadUInt32();

                            reader.BaseStream.Position = 0;
                            mWholeMessageByteArray = reader.ReadBytes((int)reader.BaseStream.Length);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine("Exception in construction of GameTalkMessage: " + ex.Message + System.Environment.NewLine + ex.StackTrace);
                        }
                    }
                }
            }
            else
                FullyConstructGameTalkMessage(buffer);
        }

        /// <summary>
        /// This constructor is used when parsing incoming messages because incoming messages will be in the form of a byte[].
        /// This version parses the entire message.
        /// </summary>
        /// <param name="buffer"></param>
        public GameTalkMessage(byte[] buffer)
        {
            FullyConstructGameTalkMessage(buffer);
        }

        /// <summary>
        /// This does a complete parsing of the incoming GameTalkMessage.
        /// </summary>
        /// <param name="buffer"></param>
        private void FullyConstructGameTalkMessage(byte[] buffer)
        {
            using (System.IO.MemoryStream ms = new MemoryStream(buffer))
            {
                using (System.IO.BinaryReader reader = new BinaryReader(ms))
                {
                    // Get the message out of our stream.
                    try
                    {
                        // Read the channel ID.
                        mChannelId = ReadString(reader);

                        // Read the number of keys.
                        uint numKeys = reader.ReadUInt32();

                        // Read all of our key/content pairs.
                        for (uint i = 0; i < numKeys; i++)
                        {
                            // Get the key ID.
                            string key = ReadString(reader);

                            // Read the content.
                            object content = null;

                            // Get the content meta bits.
                            uint keyContentBits = reader.ReadUInt32();

                            Format type = (Format)(keyContentBits & 0x00000003);
                            Endian endian = (Endian)(keyContentBits & (uint)Endian.BigEndian);

                            Format typeCode = (Format)((keyContentBits & 0x0000ff00) >> 8);
                            int typeSize = (int)((keyContentBits & 0x00ff0000) >> 16);

                            switch (type)
                            {
                                case Format.Binary:
                                {
                                    content = ReadBinary(reader);
                                    break;
                                }
                                case Format.String:
                                {
                                    content = ReadString(reader);
                                    break;
                                }
                            }

                            AddKeyContent(key, content, type, typeCode, typeSize);
                            mKeysContents[mKeysContents.Count - 1].IsLittleEndian = (Endian.LittleEndian == endian);
                        }

                        // If there is data after the keys, it is chunk based information.
                        if (reader.BaseStream.Position < reader.BaseStream.Length)
                        {
                            // We've got extra information at the end of the buffer.
                            mLeftOvers = reader.ReadBytes((int)reader.BaseStream.Length);

                            // Get the left over bits of information.
                            byte[] bytes = GetChunkData((uint) InternalType.Sender);
                            if (null != bytes && bytes.Length > 0)
                                mSender = ReadStringWithNoLengthPrefix(bytes);
                        }
                    }
                    catch
                    {
                        reader.BaseStream.Position = 0;
                        byte[] b = reader.ReadBytes((int)reader.BaseStream.Length);
                    }
                }
            }
        }

        /// <summary>
        /// This will return the chunk data for the specified type if the chunk exists.
        /// Otherwise, this will return null.
        /// </summary>
        /// <param name="chunkType"></param>
        /// <returns></returns>
        public byte[] GetChunkData(uint chunkType)
        {
            if (null == mLeftOvers)
                return null;
            using (MemoryStream memStream = new MemoryStream(mLeftOvers))
            {
                using (BinaryReader reader = new BinaryReader(memStream))
                {
                    try
                    {
                        while (reader.BaseStream.Position + 8 < reader.BaseStream.Length)
                        {
                            uint currentChunkType = reader.ReadUInt32();
                            uint chunkLength      = reader.ReadUInt32();

                            // The length of the chunk MUST AT LEAST be 8 unless it's zero length data.
                            if (chunkLength < 8)
                                break;

                            byte[] chunkData = reader.ReadBytes((int)chunkLength - 8);
                            if (currentChunkType == chunkType)
                            {
                                return chunkData;
                            }
                        }
                    }
                    catch
                    {
                        // Nothing to do.
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// This is part of the chunk based system.  This will add the specified bytes to the message as chunk based information.
        /// An example chunk based information is the sender id with the type InternalTypes.Sender.  This chunk based system
        /// provides the opportunity for new protocol elements to be introduced without breaking old connections.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="chunkType"></param>
        public void AddChunkData(byte[] bytes, uint chunkType)
        {
            // Validation check - is the sender id trying to be set by a client.
            if ((uint)InternalType.Sender == chunkType)
            {
                if (mSenderAssigned)
                {
                    // The sender has already been sent, cannot forge this element.
                    return;
                }

                mSender = ASCIIEncoding.ASCII.GetString(bytes);
                mSenderAssigned = true;

                // Any sender chunk that arrived with the message is replaced by this one.
                if (null != mWholeMessageByteArray)
                {
                    int chunkStart = GetChunkStart(mWholeMessageByteArray);
                    byte[] chunks = RemoveChunks(mWholeMessageByteArray, chunkStart, chunkType);
                    byte[] rebuilt = new byte[chunkStart + chunks.Length];
                    Buffer.BlockCopy(mWholeMessageByteArray, 0, rebuilt, 0, chunkStart);
                    Buffer.BlockCopy(chunks, 0, rebuilt, chunkStart, chunks.Length);
                    mWholeMessageByteArray = rebuilt;
                }
                else if (null != mLeftOvers)
                {
                    mLeftOvers = RemoveChunks(mLeftOvers, 0, chunkType);
                }
            }

            // Find out what kind of information we need to append this chunk
            // data to.  There are three possibilities - we've already parsed
            // the entire GameTalkMessage, we've only parsed part of it and
            // this chunk must be appended to the end, or we haven't parsed it
            // at all.
            byte[] parentArray      = null;
            int    parentArrayLen   = 0;
            if (null != mWholeMessageByteArray)
            {
                parentArray    = mWholeMessageByteArray;
                parentArrayLen = parentArray.Length;
            }
            else if (null != mLeftOvers)
            {
                parentArray    = mLeftOvers;
                parentArrayLen = parentArray.Length;
            }

            // Append the chunk data.
            using (MemoryStream memStream = new MemoryStream(parentArrayLen + 8 + bytes.Length))
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    try
                    {
                        // Write any existing bytes.
                        if (null != parentArray)
                            writer.Write(parentArray);

                        // Add the chunk.
                        writer.Write(chunkType);
                        writer.Write((uint) (8 + bytes.Length)); // Chunk length
                        writer.Write(bytes);                     // Chunk data.

                        // Update our result.
                        if (null != mWholeMessageByteArray)
                            mWholeMessageByteArray = memStream.GetBuffer();
                        else
                            mLeftOvers = memStream.GetBuffer();
                    }
                    catch
                    {
                        // Nothing to do.
                    }
                }
            }
        }

        /// <summary>
        /// Returns the offset at which the chunk based information starts in a serialized message.
        /// </summary>
        private static int GetChunkStart(byte[] buffer)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        ReadString(reader);
                        uint numKeys = reader.ReadUInt32();
                        for (uint i = 0; i < numKeys; i++)
                        {
                            ReadString(reader);
                            Format type = (Format)(reader.ReadUInt32() & 0x00000003);
                            if (Format.Binary == type || Format.String == type)
                                ReadBinary(reader);
                        }

                        return (int)reader.BaseStream.Position;
                    }
                }
            }
            catch
            {
                return buffer.Length;
            }
        }

        /// <summary>
        /// Returns the well formed chunks found from the start offset on, leaving out those of the specified type.
        /// </summary>
        private static byte[] RemoveChunks(byte[] buffer, int start, uint chunkType)
        {
            using (MemoryStream input = new MemoryStream(buffer, start, buffer.Length - start))
            using (BinaryReader reader = new BinaryReader(input))
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                while (input.Length - input.Position >= 8)
                {
                    uint currentChunkType = reader.ReadUInt32();
                    uint chunkLength = reader.ReadUInt32();
                    if (chunkLength < 8 || chunkLength - 8 > input.Length - input.Position)
                        break;

                    byte[] chunkData = reader.ReadBytes((int)chunkLength - 8);
                    if (currentChunkType != chunkType)
                    {
                        writer.Write(currentChunkType);
                        writer.Write(chunkLength);
                        writer.Write(chunkData);
                    }
                }

                writer.Flush();
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reads a block of binary data with a leading 32 bit length integer.
        /// </summary>
        /// <param name="reader"></param>
        private static byte[] ReadBinary(BinaryReader reader)
        {
            uint numBytes = reader.ReadUInt32();

            return reader.ReadBytes((int)numBytes);
        }

        /// <summary>
        /// Used to read a length prefixed string from an array of bytes.  It accounts for the case where the last character is 0.
        /// </summary>
        private static string ReadString(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    try
                    {
                        return ReadString(reader);
                    }

                    catch
                    {
                        // Nothing to do.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Used to read a length prefixed string from a BinaryReader.  It accounts for the case where it's the last character is 0.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            uint numBytes = reader.ReadUInt32();
            byte[] bytes = reader.ReadBytes((int)numBytes);

            string result = null;

            // ASCII.GetString() returns an empty string if you pass in a NULL '\0' string.
            if (null != bytes && bytes.Length > 0 && bytes[bytes.Length - 1] == 0)
                result = System.Text.ASCIIEncoding.ASCII.GetString(bytes, 0, bytes.Length - 1);
            else
                result = System.Text.ASCIIEncoding.ASCII.GetString(bytes);

            return result;

        }

        private static string ReadStringWithNoLengthPrefix(byte[] bytes)
        {
            string result = null;

            // ASCII.GetString() returns an empty string if you pass in a NULL '\0' string.
            if (null != bytes && bytes.Length > 0 && bytes[bytes.Length - 1] == 0)
                result = System.Text.ASCIIEncoding.ASCII.GetString(bytes, 0, bytes.Length - 1);
            else
                result = System.Text.ASCIIEncoding.ASCII.GetString(bytes);

            return result;

        }

        /// <summary>
        /// Writes out an ascii string to the writer with a leading 32 bit length integer.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string input)
        {
            byte[] bytes = System.Text.ASCIIEncoding.ASCII.GetBytes(input);
            WriteString(writer, bytes);
        }

        /// <summary>
        /// Writes out a byte array to the writer with a leading 32 bit length integer.
        /// </summary>
        private static void WriteString(BinaryWriter writer, byte[] buffer)
        {
            writer.Write(buffer.Length);
            writer.Write(buffer);
        }

        public string GetKey(int index) 
        { 
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            return mKeysContents[index].Key; 
        }

        public object GetContent(int index) 
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            KeyContent kc = mKeysContents[index];
            object result = null;

            if (kc.Content is byte[])
            {
                result = Deserialize(kc.TypeCode, (byte[])kc.Content, kc.IsLittleEndian ? Endian.LittleEndian : Endian.BigEndian);
            }
            else
                result = kc.Content;

            return result;
        }

        public byte[] GetContentAsBinary(int index)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            if (Format.Binary == GetType(index))
            {
                return (byte[]) GetContent(index);
            }

            return null;
        }

        /// <summary>
        /// Note that this will not return the results of auto-deserialized arrays.  You must use the appropriate
        /// function to get the individual types cast properly.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetContentAsString(int index)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            if (Format.String == GetType(index))
            {
                return (string) GetContent(index);
            }

            return null;
        }

        public Format GetType(int index)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            return mKeysContents[index].Type;
        }

        public object GetContent(string key) { int index = GetIndexOfKey(key); if (index >= 0) return GetContent(index); return null; }

        /// <summary>
        /// Returns the index of the specified key, or -1 if the key is not present.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public int GetIndexOfKey(string key)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            for (int i = 0; i < mKeysContents.Count; i++)
            {
                KeyContent kc = mKeysContents[i];
                if (kc.Key == key)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Get the single precision floating point value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a single precision floating point value.</returns>
        public float GetFloat(int index)
        {
            return (float)(GetContent(index));
        }

        /// <summary>
        /// Get the array of single precision floating point values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of single precision floating point values.</returns>
        public float[] GetFloatArray(int index)
        {
            return (float[])(GetContent(index));
        }

        /// <summary>
        /// Get the double precision floating point value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a double precision floating point value.</returns>
        public double GetDouble(int index)
        {
            return (double)(GetContent(index));
        }

        /// <summary>
        /// Get the array of double precision floating point values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of double precision floating point values.</returns>
        public double[] GetDoubleArray(int index)
        {
            return (double[])(GetContent(index));
        }

        /// <summary>
        /// Get the signed 8bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a signed 8bit integer value.</returns>
        [CLSCompliant(false)]
        public sbyte GetInt8(int index)
        {
            return (sbyte)(GetContent(index));
        }

        /// <summary>
        /// Get the array of signed 8bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of signed 8bit integer values.</returns>
        [CLSCompliant(false)]
        public sbyte[] GetInt8Array(int index)
        {
            return (sbyte[])(GetContent(index));
        }

        /// <summary>
        /// Get the unsigned 8bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an unsigned 8bit integer value.</returns>
        public byte GetUInt8(int index)
        {
            return (byte)(GetContent(index));
        }

        /// <summary>
        /// Get the array of unsigned 8bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of unsigned 8bit integer values.</returns>
        public byte[] GetUInt8Array(int index)
        {
            return (byte[])(GetContent(index));
        }

        /// <summary>
        /// Get the signed 16bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a signed 16bit integer value.</returns>
        public Int16 GetInt16(int index)
        {
            return (Int16)(GetContent(index));
        }

        /// <summary>
        /// Get the array of signed 16bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of signed 16bit integer values.</returns>
        public Int16[] GetInt16Array(int index)
        {
            return (Int16[])(GetContent(index));
        }

        /// <summary>
        /// Get the unsigned 16bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an unsigned 16bit integer value.</returns>
        [CLSCompliant(false)]
        public UInt16 GetUInt16(int index)
        {
            return (UInt16)(GetContent(index));
        }

        /// <summary>
        /// Get the array of unsigned 16bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of unsigned 16bit integer values.</returns>
        [CLSCompliant(false)]
        public UInt16[] GetUInt16Array(int index)
        {
            return (UInt16[])(GetContent(index));
        }

        /// <summary>
        /// Get the signed 32bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a signed 32bit integer value.</returns>
        public Int32 GetInt32(int index)
        {
            return (Int32)(GetContent(index));
        }

        /// <summary>
        /// Get the array of signed 32bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of signed 32bit integer values.</returns>
        public Int32[] GetInt32Array(int index)
        {
            return (Int32[])(GetContent(index));
        }

        /// <summary>
        /// Get the unsigned 32bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an unsigned 32bit integer value.</returns>
        [CLSCompliant(false)]
        public UInt32 GetUInt32(int index)
        {
            return (UInt32)(GetContent(index));
        }

        /// <summary>
        /// Get the array of unsigned 32bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of unsigned 32bit integer values.</returns>
        [CLSCompliant(false)]
        public UInt32[] GetUInt32Array(int index)
        {
            return (UInt32[])(GetContent(index));
        }

        /// <summary>
        /// Get the signed 64bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns a signed 64bit integer value.</returns>
        public Int64 GetInt64(int index)
        {
            return (Int64)(GetContent(index));
        }

        /// <summary>
        /// Get the array of signed 64bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of signed 64bit integer values.</returns>
        public Int64[] GetInt64Array(int index)
        {
            return (Int64[])(GetContent(index));
        }

        /// <summary>
        /// Get the unsigned 64bit integer value stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an unsigned 64bit integer value.</returns>
        [CLSCompliant(false)]
        public UInt64 GetUInt64(int index)
        {
            return (UInt64)(GetContent(index));
        }

        /// <summary>
        /// Get the array of unsigned 64bit integer values stored in the ValueByteString at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Returns an array of unsigned 64bit integer values.</returns>
        [CLSCompliant(false)]
        public UInt64[] GetUInt64Array(int index)
        {
            return (UInt64[])(GetContent(index));
        }

        /// <summary>
        /// This is used to add a key/content pair, where the content is a string, to the structure.  Internally, this
        /// will be stored as whatever it was passed as.  The only reason for this override was to make quicker the task
        /// of filling out a key/content pair where the content is a string.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void AddKeyContent(string key, string content)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            AddKeyContent(key, content, Format.String);
        }

        /// <summary>
        /// This is used to add a key/content pair to the structure.  Internally, this will be stored as whatever it was passed as.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void AddKeyContent(string key, object content, Format type)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");

            if (null == key)
            {
                Debug.Assert(null != key, "No support for adding null key's to GameTalkMessages - Key/Content has not been added.");
            }
            else
            {
                KeyContent keyContent = new KeyContent(key, type, content, BitConverter.IsLittleEndian, Format.String, 1);
                mKeysContents.Add(keyContent);
            }
        }

        #region Format.UInt32 versions of key content adding commands

        /// <summary>
        /// This is used to add a key/content with its format, type code and type size.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        private void AddKeyContent(string key, object content, Format format, Format typeCode, int typeSize)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            KeyContent keyContent = new KeyContent(key, format, content, BitConverter.IsLittleEndian, typeCode, typeSize);
            mKeysContents.Add(keyContent);
        }
        #endregion
        
        #region Raw Add*Keys

        /// <summary>
        /// Add a key/content pair where the content is a value type, an array of value types, a string or a GameTalkMessage.
        /// The format, type code and type size are chosen from the type of the content.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void AddObject(string key, object content)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");

            KeyContent kc = null;

            if (content is float || content is float[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Float, 4); // sizeof(float)
            else if (content is double || content is double[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Double, 8); // sizeof(double)
            else if (content is sbyte || content.GetType() == typeof(sbyte[]))
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Int8, 1); // sizeof(sbyte)
            else if (content is byte || content is byte[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.UInt8, 1); // sizeof(byte)
            else if (content is short || content.GetType() == typeof(short[]))
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Int16, 2); // sizeof(short)
            else if (content is ushort || content is ushort[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.UInt16, 2); // sizeof(ushort)
            else if (content is int || content.GetType() == typeof(int[]))
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Int32, 4); // sizeof(int)
            else if (content is uint || content is uint[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.UInt32, 4); // sizeof(uint)
            else if (content is long || content.GetType() == typeof(long[]))
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Int64, 8); // sizeof(long)
            else if (content is ulong || content is ulong[])
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.UInt64, 8); // sizeof(ulong)
            else if (content is bool)
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.Int8, 1); // sizeof(sbyte)
            else if (content is GameTalkMessage)
            {
                GameTalkMessage msg = (GameTalkMessage)content;
                byte[] bytes = msg.GetBuffer();
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.GameTalkMessage, bytes.Length);
            }
            else if (content is string)
            {
                kc = new KeyContent(key, Format.String, content, BitConverter.IsLittleEndian, Format.String, 1);
            }
            else if (content is byte[])
            {
                kc = new KeyContent(key, Format.Binary, content, BitConverter.IsLittleEndian, Format.String, 1);
            }
            else
                System.Diagnostics.Debug.Assert(false, "Unrecognized type - can not auto-serialize this data");

            if (null != kc)
                mKeysContents.Add(kc);
        }
        #endregion

        #region IConvertible* Add*Keys

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, float content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, float[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, double content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, double[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, sbyte content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, sbyte[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, byte content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, byte[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int16 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int16[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt16 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt16[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int32 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int32[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt32 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt32[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int64 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void Add(string key, Int64[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt64 content) { AddObject(key, content); }

        /// <summary>
        /// This overload should be used when you are providing the value(s) as a native .Net type.	
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        [CLSCompliant(false)]
        public void Add(string key, UInt64[] content) { AddObject(key, content); }

        /// <summary>
        /// This overload is used to nest a GameTalkMessage inside this message.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="message"></param>
        public void Add(string key, GameTalkMessage message) { AddObject(key, message); }
        #endregion

        #region Specific Add*Keys commands

        /// <summary>
        /// This is used to add a key/content where content is just some binary data.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void AddKeyContentAsBinary(string key, byte[] content)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            AddKeyContent(key, content, Format.Binary);
        }

        /// <summary>
        /// This is used to add a key/content where content is a string.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="content"></param>
        public void AddKeyContentAsString(string key, string content)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            AddKeyContent(key, content, Format.String);
        }
        #endregion

        /// <summary>
        /// This modifies the contents of the key/content pair at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="newKey"></param>
        /// <param name="newContent"></param>
        public void ModifyContent(int index, string newKey, object newContent)
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");

            mKeysContents[index].Key = newKey;
            mKeysContents[index].Content = newContent;
        }

        /// <summary>
        /// Remove the specific key from this GameTalkMessage.
        /// </summary>
        /// <param name="index"></param>
        public void DeleteKey(int index) 
        {
            Debug.Assert(null == mWholeMessageByteArray, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
            mKeysContents.RemoveAt(index); 
        }

        /// <summary>
        /// Returns the format, type code and type size of the content at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="format"></param>
        /// <param name="typeCode"></param>
        /// <param name="typeSize"></param>
        /// <returns></returns>
        private bool GetKeyContentMetaData(int index, out int format, out int typeCode, out int typeSize)
        {
            format = 0;
            typeCode = 0;
            typeSize = 1;
            if (null != mWholeMessageByteArray)
            {
                Debug.Assert(false, "This GameTalkMessage has not been parsed and therefore its key structure cannot be examined");
                return false;
            }
            else
            {
                KeyContent kc = mKeysContents[index];
                format = (int)kc.Type;
                typeCode = (int)kc.TypeCode;
                typeSize = kc.TypeSize;
                return true;
            }
        }

        private byte[] Serialize(object content)
        {
            byte[] result = null;

            if (content is float)
                result = BitConverter.GetBytes((float)content);
            else if (content is float[])
            {
                List<byte> values = new List<byte>();
                float[] array = (float[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is double)
                result = BitConverter.GetBytes((double)content);
            else if (content is double[])
            {
                List<byte> values = new List<byte>();
                double[] array = (double[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is sbyte)
                result = new byte[] { (byte)(sbyte)content };
            else if (content is sbyte[])
            {
                List<byte> values = new List<byte>();
                sbyte[] array = (sbyte[])content;
                for (int i = 0; i < array.Length; i++)
                    values.Add((byte)array[i]);
                result = values.ToArray();
            }
            else if (content is byte)
            {
                byte[] b = new byte[1];
                b[0] = (byte)content;
                result = b;
            }
            else if (content is byte[])
                result = (byte[])content;
            else if (content is Int16)
                result = BitConverter.GetBytes((Int16)content);
            else if (content is Int16[])
            {
                List<byte> values = new List<byte>();
                Int16[] array = (Int16[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is UInt16)
                result = BitConverter.GetBytes((UInt16)content);
            else if (content is UInt16[])
            {
                List<byte> values = new List<byte>();
                UInt16[] array = (UInt16[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is int)
                result = BitConverter.GetBytes((int)content);
            else if (content is int[])
            {
                List<byte> values = new List<byte>();
                int[] array = (int[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is UInt32)
                result = BitConverter.GetBytes((UInt32)content);
            else if (content is UInt32[])
            {
                List<byte> values = new List<byte>();
                UInt32[] array = (UInt32[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is Int64)
                result = BitConverter.GetBytes((Int64)content);
            else if (content is Int64[])
            {
                List<byte> values = new List<byte>();
                Int64[] array = (Int64[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is UInt64)
                result = BitConverter.GetBytes((UInt64)content);
            else if (content is UInt64[])
            {
                List<byte> values = new List<byte>();
                UInt64[] array = (UInt64[])content;
                for (int i = 0; i < array.Length; i++)
                    values.AddRange(BitConverter.GetBytes(array[i]));
                result = values.ToArray();
            }
            else if (content is bool)
            {
                result = new byte[1];
                result[0] = ((bool)content) ? (byte)1 : (byte)0;
            }
            else if (content is GameTalkMessage)
            {
                GameTalkMessage msg = (GameTalkMessage)content;
                result = msg.GetBuffer();
            }

            return result;
        }

        /// <summary>
        /// Get's the full buffer of the message.  If the message was not fully parsed, the original
        /// buffer is returned as is.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBuffer()
        {
            if (null != mWholeMessageByteArray)
                return mWholeMessageByteArray;

            int bufferSize = 8; // Initial capacity, the stream grows as needed.

            using (MemoryStream memStream = new MemoryStream(bufferSize))
            {
                using (BinaryWriter writer = new BinaryWriter(memStream, System.Text.ASCIIEncoding.ASCII))
                {
                    WriteString(writer, ChannelId);

                    writer.Write(NumberOfKeys);     // 32 bits
                    for (int i = 0; i < NumberOfKeys; i++)
                    {
                        WriteString(writer, GetKey(i));

                        int format;
                        int typeCode;
                        int typeSize;
                        GetKeyContentMetaData(i, out format, out typeCode, out typeSize);

                        // NOTE:
                        // Next we write out what type of data we have.  This is a 32-bit integer,
                        // however, we are simply packing it with different types of information.

                        uint keyContentMetaBits = Convert.ToUInt32(format);

                        // NOTE:
                        // The 0x80 bit is set when this machine is not little endian.
                        if (!BitConverter.IsLittleEndian)
                            keyContentMetaBits |= (uint)Endian.BigEndian;

                        keyContentMetaBits |= Convert.ToUInt32(typeCode) << 8;
                        keyContentMetaBits |= Convert.ToUInt32(typeSize) << 16;

                        // NOTE:
                        // We don't allow the addition of any other bits to denote what the platform is, instead we used a system
                        // of chunk based notation which allows new constructs to be built that utilize the messaging system but provides
                        // for backwards compatibility of platforms.

                        writer.Write(keyContentMetaBits);
                        if (Format.String == (Format)format)
                        {
                            WriteString(writer, (string)GetContent(i));
                        }
                        else
                        {
                            object content = GetContent(i);
                            byte[] result = new byte[0];

                            if (content is byte[])
                                result = (byte[])content;
                            else
                                result = Serialize(content);

                            WriteString(writer, result);
                        }
                    }

                    if (null != mLeftOvers)
                        writer.Write(mLeftOvers);

                    writer.Flush();
                    return memStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the total number of bytes in the buffer that would be returned if you called GetBuffer().
        /// </summary>
        /// <returns></returns>
        private int GetBufferSize()
        {
            if (null != mWholeMessageByteArray)
            {
                return mWholeMessageByteArray.Length;
            }

            int size = 0;

            byte[] bytes = null;

            bytes = ASCIIEncoding.ASCII.GetBytes(ChannelId);
            size += 4 + bytes.Length;

            size += 4;  // NumberOfKeys        (uint)

            for (int i = 0; i < NumberOfKeys; i++)
            {
                bytes = ASCIIEncoding.ASCII.GetBytes(GetKey(i));
                size += 4 + bytes.Length;

                Format type = GetType(i);
                size += 4;     //  Key content meta bits

                if (Format.String == type)
                {
                    bytes = ASCIIEncoding.ASCII.GetBytes((string)GetContent(i));
                    size += 4 + bytes.Length;     // Length prefix and content
                }
                else
                {
                    object content = GetContent(i);
                    byte[] result = new byte[0];

                    if (content is byte[])
                        result = (byte[])content;
                    else
                        result = Serialize(content);

                    size += 4 + result.Length;     // Length prefix and content
                }
            }

            if (mLeftOvers != null)
                size += mLeftOvers.Length;

            return size;
        }

        /// <summary>
        /// Return a human readable string of the content of this structure excluding the channel.
        /// </summary>
        /// <returns></returns>
        public string ToStringMinusChannel()
        {
            StringBuilder builder = new StringBuilder();

            if (null != mWholeMessageByteArray)
            {
                builder.Append(" Number of keys: " + NumberOfKeys + " Full Message Bytes: " + mWholeMessageByteArray.Length);
            }
            else
            {
                for (int i = 0; i < NumberOfKeys; i++)
                {
                    builder.Append(" [(");
                    builder.Append(GetKey(i));
                    builder.Append(") (");
                    builder.Append(GetContent(i).ToString());
                    builder.Append(")]");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Return a human readable string of the content of this structure.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(ChannelId);
            builder.Append(ToStringMinusChannel());
            return builder.ToString();
        }
    }
}
