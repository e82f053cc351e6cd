/*
 * Serves file requests for one remote client over GameTalk. A dedicated thread runs Start, which
 * blocks on a locked queue filled by AddMessageToQueue and passes each message to ProcessMessage.
 * ProcessMessage reads a leading message id and dispatches to one of several handlers: file-info
 * listings, chunked file reads, chunked uploads, file notifications, or, on the config channel,
 * settings that change the file root and byte order. Replies go back through GameTalkManager to
 * the reply-to key carried in each request, encoded with the byte order learned from the init
 * message. Uploads collect in FileBuffer objects keyed by channel and path; these stream bytes to
 * disk and close their file after a second without data.
 */
using System;
using System.IO;
using System.Collections;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.FileTalkMessages;
using System.Collections.Generic;

namespace DRASANEX.FileTalk
{
    /// <summary>
    /// Holds the state for one client: the file root, the tentative root, open upload buffers, the
    /// byte order and the pending message queue. Public members are called from other threads,
    /// while message handling runs on the thread inside Start.
    /// </summary>
    public class ClientContext
    {
        /// <summary>
        /// Identifies this client. It is compared with the target named in config messages and is
        /// the destination for file notification error replies.
        /// </summary>
        private string                              mTarget;
        /// <summary>
        /// Null means no root is set, so request paths are used as given. It is read on every
        /// AppendRootToFilePath call, including calls made through FileNotificationResponse.
        /// </summary>
        private volatile string                     mFileRoot;          // shared so make volatile
        /// <summary>
        /// Written by another client's context when it handles SetTentativeFileRoot. It only
        /// becomes mFileRoot when this context receives AcceptTentativeFileRoot.
        /// </summary>
        private volatile string                     mTentativeFileRoot; // shared so make volatile
        /// <summary>
        /// Maps GenerateFileBufferId(channel, path) to the FileBuffer of an upload in progress. An
        /// entry lives from the upload's opening packet until the buffer fills or the upload fails.
        /// </summary>
        private Hashtable                           mFileBuffers            = new System.Collections.Hashtable();
        /// <summary>
        /// Looks up another client's context by target name. It may be null, and then tentative
        /// roots meant for other clients are dropped.
        /// </summary>
        private GetClientContextDelegate            mGetClientContextDelegate;
        private FileNotificationResponse            mFileNotificationResponse;
        /// <summary>
        /// Serves as both the work queue and the monitor object. Every access happens under a lock
        /// on it, and Wait and Pulse on it wake the processing loop.
        /// </summary>
        private Queue<GameTalkMessage>              mGameTalkMessagesToProcess = new Queue<GameTalkMessage>();
        /// <summary>
        /// Read by the loop in Start on its own thread and cleared by Stop from another thread,
        /// hence volatile.
        /// </summary>
        private volatile bool                       mRun;
        /// <summary>
        /// Governs how incoming message ids are read and how the ids and payloads of every reply
        /// are written.
        /// </summary>
        private bool                                mBigEndian              = true;     // default endian to be bigEndian - updated when initialise message is received

        /// <summary>
        /// The root-append delegate is bound to this instance, so the notification responder sees
        /// any later root changes made through SetFilePathRoot.
        /// </summary>
        public ClientContext(string target, GetClientContextDelegate getClientContextDelegate)
        {
            mTarget = target;
            AppendFileRootDelegate appendFileRootDelegate = new AppendFileRootDelegate(AppendRootToFilePath);
            mFileNotificationResponse = new FileNotificationResponse(target, appendFileRootDelegate);
            mGetClientContextDelegate = getClientContextDelegate;
        }

        // bytes represent enum int index
        private int GetEnumIndex(byte[] numAsByteArray)
        {
            // Decodes the first 32-bit integer with the current byte order. Ids that arrive before
            // the init message are therefore read as big-endian.
            MemoryStream    stream          = new MemoryStream(numAsByteArray);
            PlatformBinaryReader reader      = new PlatformBinaryReader(mBigEndian, stream); 

            int enumIndex = reader.ReadInt32();
            reader.Close();
            return enumIndex;
        }

        /// <summary>
        /// Static, so callers pass the byte order in explicitly. After the write, the stream
        /// position equals the encoded length, and the bytes are copied out after seeking back to
        /// the start. The other encoders in this class end with the same pattern.
        /// </summary>
        public static byte[] GetEnumIndexBytes(int enumIndex, bool bigEndian)
        {
            MemoryStream    stream      = new MemoryStream();
            PlatformBinaryWriter writer  = new PlatformBinaryWriter(bigEndian, stream); 

            writer.Write(enumIndex);
            long arraySize = stream.Position;
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[arraySize];
            stream.Read(bytes, 0, (int) arraySize);
            return bytes;
        }

        /// <summary>
        /// Builds the file-info payload in three parts: a ulong entry count, then six ulongs per
        /// entry (name offset, size, flags, creation, last-write and last-access ticks), then every
        /// full name in the same order. Name offsets count characters plus one per name. Names of
        /// 10 and 5 characters get offsets 0 and 11, and a third name would start at 17.
        /// </summary>
        private byte[] GetBinaryArrayOfFileSystemInfo(FileSystemInfo[] fileSystemInfos)
        {
            MemoryStream    stream      = new MemoryStream();
            PlatformBinaryWriter writer  = new PlatformBinaryWriter(mBigEndian, stream); 
            ulong           filePtr     = 0;

            // number of file entries
            writer.Write((ulong) fileSystemInfos.Length);

            for(int i = 0; i < fileSystemInfos.Length; i++)
            {
                // add pointer to the file name
                writer.Write(filePtr);

                // get size of file in bytes
                ulong fileFlags = 0;

                // Only entries without the directory attribute are cast to FileInfo to read a
                // length. Directories report size 0 and set the directory flag instead.
                bool fileSizeAvailable = ((fileSystemInfos[i].Attributes & FileAttributes.Directory) == 0);
                if(fileSizeAvailable)
                {
                    FileInfo fileInfo = (FileInfo) fileSystemInfos[i];
                    writer.Write((ulong)fileInfo.Length);
                }
                else
                {
                    fileFlags |= (ulong)FileTalkMessage.FileFlags.IsDirectory;                    // set least significant bit to indicate if it's a directory
                    writer.Write((ulong)0);                                                       // do not use this number as bit manipulation will be used to recover the file size - with fileSize == 0 this would result in a a fileSize of -1
                }

                // Make FileReadOnly if ReadOnly
                if ((fileSystemInfos[i].Attributes & FileAttributes.ReadOnly) != 0)
                {
                    fileFlags |= (ulong)FileTalkMessage.FileFlags.ReadOnly; 
                }
                // The flags combine, so a read-only directory carries both bits.
                writer.Write(fileFlags);

                //Add Creation, Modified & Accessed time
                writer.Write((ulong) fileSystemInfos[i].CreationTime.Ticks);
                // All three times are local DateTime.Ticks, counted in 100-nanosecond units from
                // year 1, and cast to ulong.
                writer.Write((ulong) fileSystemInfos[i].LastWriteTime.Ticks);
                writer.Write((ulong) fileSystemInfos[i].LastAccessTime.Ticks);
                // Moves the offset past this name plus one extra position, which keeps it in step
                // with the name list written after the table.
                filePtr += (ulong) fileSystemInfos[i].FullName.Length + 1;
            }

            // The names follow the fixed-size table in the same order, so entry i's offset refers
            // to the i-th name.
            for(int i = 0; i < fileSystemInfos.Length; i++)
            {
                writer.Write(fileSystemInfos[i].FullName);
            }

            long arraySize = stream.Position;
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[arraySize];
            stream.Read(bytes, 0, (int) arraySize);
            return bytes;
        }

        /// <summary>
        /// Logs the exception and packs an error payload: an int hash of the exception message,
        /// then the message with the suffix appended. A null suffix concatenates as empty text.
        /// Callers put this array in the error part of a reply; replies without a failure carry an
        /// empty array there instead.
        /// </summary>
        private byte[] GetErrorBytes(string methodName, Exception exception, string taggedOnMessage)
        {
            int hashCode = exception.Message.GetHashCode();
            System.Diagnostics.Trace.WriteLine(methodName + ": Exception Hash-Code: " + hashCode + " Exception: " + exception.Message + " Tagged On Message: " + taggedOnMessage + System.Environment.NewLine + exception.StackTrace);

            MemoryStream    stream      = new MemoryStream();
            PlatformBinaryWriter writer  = new PlatformBinaryWriter(mBigEndian, stream); 

            writer.Write(hashCode);
            writer.Write(exception.Message + taggedOnMessage);
            long arraySize = stream.Position;
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[arraySize];
            stream.Read(bytes, 0, (int) arraySize);
            return bytes;
        }

        /// <summary>
        /// Answers a FileInfoRequest. Key 1 names the reply target and content 1 holds the path,
        /// which is resolved against the file root. A file yields one entry; a directory yields
        /// only its immediate children. Any exception fills the error part, and a reply with id,
        /// error and FileInfos parts is then sent. The listing stays empty on error or for an empty
        /// directory.
        /// </summary>
        private void RespondToFileInfoRequest(GameTalkMessage message)
        {
            // process first message
            if(message.NumberOfKeys != 2)
                return;

            byte[]              bytes           = new byte[0];
            string              replyTo         = message.GetKey(1);
            byte[]              errorBytes      = new byte[0];         
            string              filePath        = "";
            FileSystemInfo[]    fileSysInfos    = null;

            try
            {
                filePath        = message.GetContentAsString(1);

                // append root file path if set
                filePath        = AppendRootToFilePath(filePath);

                FileInfo fileInfo   = new FileInfo(filePath);                   

                fileSysInfos        = null;

                if((fileInfo.Attributes & FileAttributes.Directory) == 0)       // if file
                {
                    fileSysInfos    = new FileSystemInfo[1];
                    fileSysInfos[0] = fileInfo;
                }
                else
                {
                    DirectoryInfo directory = new DirectoryInfo(filePath);
                    fileSysInfos            = directory.GetFileSystemInfos();   // if directory
                }
                
                if(fileSysInfos.Length != 0)
                    bytes               = GetBinaryArrayOfFileSystemInfo(fileSysInfos);   
            }
            catch(Exception exception)
            {
                errorBytes = GetErrorBytes("RespondToFileInfoRequest", exception, null);
            }

            // send reply
            GameTalkMessage     replyMessage    = new GameTalkMessage(message.ChannelId);
            replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.FileInfoResponse, mBigEndian)); // message id
            replyMessage.AddKeyContentAsBinary("", errorBytes);                                                                         // error string
            replyMessage.AddKeyContentAsBinary("FileInfos", bytes);                                                                     // file info list payload
            GameTalkManager.Instance.Send(replyTo, replyMessage);
        }

        /// <summary>
        /// Reads size bytes starting at offset, or the whole file when size is 0; in that case
        /// offset is ignored. Returns null, without an error, when the file does not exist. On
        /// IOException, such as a sharing conflict, opening is retried up to 100 times, 10 ms
        /// apart. A locked file can therefore delay the reply by about a second before the first
        /// recorded exception is thrown.
        /// </summary>
        private byte[] ReadFileContent(System.String fileName, long offset, uint size)
        {
            byte[] bytes = null;
            FileStream        f    = null;
            BinaryReader r    = null;

            try
            {
                if (!System.IO.File.Exists(fileName))
                    return bytes;

                string exceptionMsg = string.Empty;
                for (int iter = 0; (iter < 100) && (null == f); iter++)
                {
                    try
                    {
                        f = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read);
                    }
                    catch (IOException exception)
                    {
                        System.Diagnostics.Trace.WriteLine("ReadFileContent: IOException: " + exception.Message + System.Environment.NewLine + exception.StackTrace);
                        if (string.Empty == exceptionMsg)
                        {
                            exceptionMsg = "ReadFileContent: IOException: " + exception.Message + System.Environment.NewLine + exception.StackTrace;
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                }

                // Reaching this point without a stream means every attempt failed, so the text of
                // the first IOException is thrown again as a plain Exception.
                if (null == f)
                {
                    if (string.Empty != exceptionMsg)
                        throw new Exception(exceptionMsg);
                    else
                        throw new Exception("In ClientContext.ReadFileContent the FileStream was not successfully opened - but nor was there an error apparently.");
                }

                if (0 != size)
                {
                    f.Seek(offset, SeekOrigin.Begin);
                    r = new BinaryReader(f);
                    // ReadBytes returns fewer bytes than requested when the range runs past the
                    // end of the file, so FileSize in the reply reflects what was actually read.
                    bytes = r.ReadBytes((int)size);
                }
                else
                {
                    r = new BinaryReader(f);
                    bytes = r.ReadBytes((int)f.Length);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing the BinaryReader also closes the underlying stream; the second Close on
                // the FileStream then does nothing.
                if (r != null)
                    r.Close();

                if (f != null)
                    f.Close();
            }
            return bytes;
        }

        /// <summary>
        /// Ends a GetFile exchange. The Done part tells the requester that no more chunks follow,
        /// and errorMsg is empty on success.
        /// </summary>
        private void SendFinalGetFileMessageResponse(byte[]errorMsg, string target, string channelId)
        {
            // send final reply with error message
            GameTalkMessage     replyMessage  = new GameTalkMessage(channelId);
            replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.GetFileResponse, mBigEndian)); // message id
            replyMessage.AddKeyContentAsBinary("", errorMsg);                                                                       // error string if applicable
            replyMessage.AddKeyContentAsString("Done", "Done");                                                                     // payload
            GameTalkManager.Instance.Send(target, replyMessage);
        }

        /// <summary>
        /// Answers a GetFileRequest in order: a first reply with FileSize, then File replies of
        /// key-2 bytes each, then a shorter last chunk for any remainder, then the Done reply. With
        /// five keys, keys 3 and 4 give the offset and length of a partial read; otherwise the
        /// whole file is sent.
        /// </summary>
        private void RespondToGetFileRequest(GameTalkMessage message)
        {
            // the only keys at this stage are ID, replyTo and filePath the rest, if any, are specific to the ID in this case incrementalfiletransfersize and the incrmentalfiletransferindex
            if(message.NumberOfKeys < 3)
                return;

            string              replyTo         = message.GetKey(1);
            string              filePath        = message.GetContentAsString(1);

            // append root file path if set
            filePath                            = AppendRootToFilePath(filePath);

            byte[] errorBytes = new byte[0];

            // file exists ?
            if(!System.IO.File.Exists(filePath))
            {
                Exception exception = new Exception("File doesn't exist");
                errorBytes = GetErrorBytes("RespondToFileInfoRequest", exception, ": " + filePath);
                SendFinalGetFileMessageResponse(errorBytes, replyTo, message.ChannelId);
                return;
            }

            // file size
            try
            {
                uint                arrayIndex      = 0;
                // The chunk size is parsed from the key text. A size of zero makes the division
                // below throw, and that error is then reported in the Done reply.
                uint                incrementalSize = Convert.ToUInt32(message.GetKey(2));
                byte[]              bytes           = null;

                if(message.NumberOfKeys == 5)
                {
                    uint            fileTransferIndex = Convert.ToUInt32(message.GetKey(3));
                    uint            fileTransferSize  = Convert.ToUInt32(message.GetKey(4));
                    bytes = ReadFileContent(filePath, fileTransferIndex, fileTransferSize);
                }
                else
                {
                    bytes = ReadFileContent(filePath, 0, 0);
                }

                // Chop up the bytes into chunks of incrementalSize and send to the peer
                uint            numberOfIncrementalFileTransfers = (uint)bytes.Length / incrementalSize;

                // send an initial message contain the file length
                GameTalkMessage firstMessage  = new GameTalkMessage(message.ChannelId);
                firstMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.GetFileResponse, mBigEndian)); // message id
                firstMessage.AddKeyContentAsBinary("", errorBytes);                                                                         // error string
                firstMessage.AddKeyContentAsString("FileSize", bytes.Length.ToString());                                                    // file size
                // Sent before any chunk so the requester knows the total size first. errorBytes is
                // still empty at this point.
                GameTalkManager.Instance.Send(replyTo, firstMessage);

                for (int i = 0; i < numberOfIncrementalFileTransfers; i++)
                {
                    byte[] tmpBytes = new byte[incrementalSize];
                    System.Array.Copy(bytes, arrayIndex, tmpBytes, 0, incrementalSize);

                    GameTalkMessage replyMessage  = new GameTalkMessage(message.ChannelId);
                    replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.GetFileResponse, mBigEndian)); // message id
                    replyMessage.AddKeyContentAsBinary("", errorBytes);                                                                     // error string
                    replyMessage.AddKeyContentAsBinary("File", tmpBytes);                                                                   // bytes
                    arrayIndex += incrementalSize;
                    GameTalkManager.Instance.Send(replyTo, replyMessage);
                }

                // Runs only when the length is not a multiple of the chunk size.
                if (arrayIndex < bytes.Length)
                {
                    incrementalSize = (uint)bytes.Length - arrayIndex;
                    byte[] tmpBytes = new byte[incrementalSize];
                    System.Array.Copy(bytes, arrayIndex, tmpBytes, 0, incrementalSize);
                    GameTalkMessage replyMessage  = new GameTalkMessage(message.ChannelId);
                    replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.GetFileResponse, mBigEndian)); // message id
                    replyMessage.AddKeyContentAsBinary("", errorBytes);                                                                     // error string
                    replyMessage.AddKeyContentAsBinary("File", tmpBytes);                                                                   // bytes
                    GameTalkManager.Instance.Send(replyTo, replyMessage);
                }
                
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("RespondToFileInfoRequest: Exception: " + exception.Message + System.Environment.NewLine + exception.StackTrace);
                // The error replaces the empty errorBytes. Chunks already sent are not withdrawn,
                // so the requester learns of the failure only from the Done reply.
                errorBytes = GetErrorBytes("RespondToFileInfoRequest", exception, null);
            }

            // Sent after both success and failure, and carries the error payload when the try
            // block failed.
            SendFinalGetFileMessageResponse(errorBytes, replyTo, message.ChannelId);

        }

        /// <summary>
        /// Ends a SendFile exchange. It is sent once the buffer fills, or when the upload fails.
        /// </summary>
        private void SendFinalSendFileMessageResponse(byte[]errorMsg, string target, string channelId)
        {
            // send final reply
            GameTalkMessage     replyMessage  = new GameTalkMessage(channelId);
            replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.SendFileResponse, mBigEndian)); // message id
            replyMessage.AddKeyContentAsBinary("", errorMsg);                                                                           // error string
            replyMessage.AddKeyContentAsString("Done", "Done");
            GameTalkManager.Instance.Send(target, replyMessage);
        }

        /// <summary>
        /// Joins channel and path with a newline. Uploads of the same path on different channels
        /// therefore get separate buffers.
        /// </summary>
        private string GenerateFileBufferId(string transactionId, string filePath)
        {
            return transactionId + System.Environment.NewLine + filePath;
        }

        /// <summary>
        /// Handles one SendFileRequest packet. The first packet for a channel and path carries the
        /// total size in key 2, optionally "append" in key 3, and opens a FileBuffer. Later packets
        /// carry their data in content 2. When the announced size is reached, the buffer is
        /// removed, written and answered with a Done reply; intermediate packets get no reply.
        /// </summary>
        private void RespondToSendFileRequest(GameTalkMessage message)
        {
            // process first message
            if(message.NumberOfKeys < 3)
                return;

            string              replyTo         = message.GetKey(1);
            string              filePath        = message.GetContentAsString(1);

            // append root file path if set
            byte[] errorBytes = new byte[0];
            filePath                            = AppendRootToFilePath(filePath);

            // check if invalid file path
            if(filePath == string.Empty)
            {
                Exception exception = new Exception("Empty file path");
                errorBytes = GetErrorBytes("RespondToSendFileRequest", exception, null);
                SendFinalSendFileMessageResponse(errorBytes, replyTo, message.ChannelId);
                return;
            }

            try
            {
                // Completion is checked only after data is added. The opening packet never
                // triggers the Done reply, even for a zero-size file.
                if(!mFileBuffers.Contains(GenerateFileBufferId(message.ChannelId, filePath)))
                {
                    // Create buffer to accumlate incoming packets
                    uint                fileBytesSize       = System.Convert.ToUInt32(message.GetKey(2));

                    System.Diagnostics.Trace.WriteLine("Send File Transaction has commenced.  File to be sent has " + fileBytesSize + " bytes.");

                    bool                overwrite           = true;
                    if((message.NumberOfKeys > 3) && (message.GetKey(3) == "append"))
                    {
                        overwrite                           = false;
                    }

                    // Constructing the buffer opens the target file at once, truncating it when
                    // overwriting, and creates its directory first if needed.
                    FileBuffer          fileBuffer          = new FileBuffer(fileBytesSize, filePath, overwrite, true);                 // true to stream

                    mFileBuffers.Add(GenerateFileBufferId(message.ChannelId, filePath), fileBuffer);
                }
                else
                {
                    FileBuffer          fileBuffer          = (FileBuffer)(mFileBuffers[GenerateFileBufferId(message.ChannelId, filePath)]);
                    fileBuffer.AddBytes(message.GetContentAsBinary(2));
                    if(fileBuffer.IsFull)
                    {
                        // The entry is removed first. In streaming mode, WriteFile returns at once
                        // because AddBytes has already written and closed the file.
                        mFileBuffers.Remove(GenerateFileBufferId(message.ChannelId, filePath));
                        fileBuffer.WriteFile();
                        SendFinalSendFileMessageResponse(errorBytes, replyTo, message.ChannelId);
                    }
                }
            }
            catch(Exception exception)
            {
                // Hashtable's indexer returns null for a missing key, so a failure on the opening
                // packet leaves nothing to close. Otherwise the partial upload is dropped and its
                // file closed.
                FileBuffer          brokenBuffer        = (FileBuffer)(mFileBuffers[GenerateFileBufferId(message.ChannelId, filePath)]);
                mFileBuffers.Remove(GenerateFileBufferId(message.ChannelId, filePath));
                if(brokenBuffer != null)
                    brokenBuffer.CloseFileStream();
                errorBytes = GetErrorBytes("RespondToSendFileRequest", exception, null);
                SendFinalSendFileMessageResponse(errorBytes, replyTo, message.ChannelId);
             }
        }

        /// <summary>
        /// Applies a config-channel message after decoding its id again with the current byte
        /// order. A root change affects every later path resolution, including notification
        /// handling through the append delegate.
        /// </summary>
        private void HandleConfigMessage(GameTalkMessage gameTalkMessage)
        {
            byte[]      byteArray       = (byte[])gameTalkMessage.GetContent(0);
            int         messageIdAsInt  = GetEnumIndex(byteArray);
            FileTalkMessage.MessageID messageId = (FileTalkMessage.MessageID) messageIdAsInt;

            switch(messageId)
            {
                case FileTalkMessage.MessageID.SetClientFileRoot:
                {
                    SetFilePathRoot(gameTalkMessage.GetContentAsString(1));
                    break;
                }
                case FileTalkMessage.MessageID.RemoveClientFileRoot:
                {
                    // Null removes the root, so paths are used unchanged.
                    SetFilePathRoot(null);
                    break;
                }
                // time to set the file root for any file transmitters around. The TentativeFileRoot is set for them until this message comes along.
                case FileTalkMessage.MessageID.SetTentativeFileRoot:
                {
                    // Expects exactly three keys, with key 2 naming the client the root is meant
                    // for. Any other message of this type is ignored.
                    if(gameTalkMessage.NumberOfKeys != 3)
                        return;

                    string target = gameTalkMessage.GetKey(2);
                    if(target == mTarget)                   // if it's me then set the file root
                    {
                        SetFilePathRoot(gameTalkMessage.GetContentAsString(1));
                    }
                    else                                    // if not then set the tentative file root of the corresponding client 
                    {
                        // Another client's root is only staged here. That client applies it when
                        // it receives AcceptTentativeFileRoot.
                        if(mGetClientContextDelegate != null)
                        {
                            ClientContext clientContext = mGetClientContextDelegate(target);
                            if(clientContext != null)
                            {
                                clientContext.TentativeFileRoot = gameTalkMessage.GetContentAsString(1);
                            }
                        }
                    }
                    break;
                }
                case FileTalkMessage.MessageID.AcceptTentativeFileRoot:
                {
                    // Accepts only two-key messages, and does nothing if no tentative root has
                    // been staged.
                    if(gameTalkMessage.NumberOfKeys != 2)
                        return;

                    // it's a confirm so use the already set tentative file root
                    if(TentativeFileRoot != null)
                    {
                        SetFilePathRoot(TentativeFileRoot);
                    }
                    break;
                }
                default:
                {
                    // The init message is recognised by the text of key 0, not by its decoded id.
                    // Its content 1 ends with a byte that is 1 for big-endian; any other value
                    // switches this context to little-endian. Nothing here sets it back to true,
                    // and the byte order is then passed on to the notification responder.
                    if(gameTalkMessage.GetKey(0) == FileTalkMessage.MessageID.InitMessage.ToString())
                    {
                        byte[] array = (byte[]) gameTalkMessage.GetContent(1);
                        byte bigEndianByte = array[array.Length - 1];
                        if(bigEndianByte != 1)
                        {
                            mBigEndian = false;
                        }
                        mFileNotificationResponse.BigEndian = mBigEndian;
                        break;
                    }
                    System.Diagnostics.Trace.WriteLine("ClientContext.HandleConfigMessage - gameTalkMessage not understood: " + gameTalkMessage.ToString() + System.Environment.NewLine);
                    break;
                }
            }
        }

        /// <summary>
        /// Dispatches on the leading id. Request ids go to their handlers. Anything else is treated
        /// as config only when it arrived on the file-talk config channel; otherwise it is logged
        /// and dropped.
        /// </summary>
        private void ProcessMessage(GameTalkMessage gameTalkMessage)
        {
            byte[]                  byteArray       = (byte[]) gameTalkMessage.GetContent(0);
            int                     messageIdAsInt  = GetEnumIndex(byteArray);
            FileTalkMessage.MessageID    messageId       = (FileTalkMessage.MessageID) messageIdAsInt;

            switch(messageId)
            {
                case FileTalkMessage.MessageID.FileInfoRequest:
                    RespondToFileInfoRequest(gameTalkMessage);
                    break;
                case FileTalkMessage.MessageID.GetFileRequest:
                    RespondToGetFileRequest(gameTalkMessage);
                    break;
                case FileTalkMessage.MessageID.SendFileRequest:
                    RespondToSendFileRequest(gameTalkMessage);
                    break;
                case FileTalkMessage.MessageID.FileNotificationRequest:
                {
                    // A notification failure is reported to this client's own target, not to a
                    // reply-to key, as a FileNotificationResponse holding the error and two empty
                    // placeholder parts.
                    try
                    {
                        mFileNotificationResponse.RespondToFileNotification(gameTalkMessage);
                    }
                    catch(Exception exception)
                    {
                        byte[] errorBytes =  GetErrorBytes("ProcessMessage", exception, null);
                        // Send a FileNotificationResponse carrying the failure
                        GameTalkMessage replyMessage  = new GameTalkMessage(gameTalkMessage.ChannelId);
                        replyMessage.AddKeyContentAsBinary("", GetEnumIndexBytes((int)FileTalkMessage.MessageID.FileNotificationResponse, mBigEndian)); // message id
                        replyMessage.AddKeyContentAsBinary("", errorBytes);                                                                     // error
                        replyMessage.AddKeyContentAsString("", "");                                                                             // unused
                        replyMessage.AddKeyContentAsString("", "");                                                                             // unused
                        GameTalkManager.Instance.Send(mTarget, replyMessage);
                    }
                    break;
                }
                default:
                {
                    if(gameTalkMessage.ChannelId == FileTalkMessage.sFileTalkConfigChannel)  // process config message immediately (it will also be here - but to influence the fulfillment of other requests it must be processed as it is received)
                    {
                        HandleConfigMessage(gameTalkMessage);
                        return;
                    }
                    else
                        System.Diagnostics.Trace.WriteLine("ClientContext.ProcessMessage - ClientContext: " + mTarget + " received gameTalkMessage it didn't understand: " + gameTalkMessage.ToString() + System.Environment.NewLine);
                    break;
                }
            }
        }
        /// <summary>
        /// Runs the processing loop on the calling thread and returns only after Stop. It waits on
        /// the queue's monitor while the queue is empty and processes one message per pass outside
        /// the lock, so AddMessageToQueue is not held up during file work. On any exception it logs
        /// and sleeps 5 ms, so one bad message does not end the loop.
        /// </summary>
        public void Start()
        {
            mRun = true;

            while(mRun)                                             // the thread returns if mRun gets set to false in Stop function
            {
                try
                {
                    GameTalkMessage     gameTalkMessage   = null;

                    lock(mGameTalkMessagesToProcess)
                    {
                        // mRun is checked under the lock, and Stop pulses under the same lock, so
                        // a stop cannot fall between the check and the wait. After a wake-up with
                        // an empty queue, Dequeue throws; the catch below sleeps, and then mRun is
                        // checked again.
                        if(mGameTalkMessagesToProcess.Count == 0 && mRun)
                            System.Threading.Monitor.Wait(mGameTalkMessagesToProcess);
                        gameTalkMessage = mGameTalkMessagesToProcess.Dequeue();
                    }

                    if(gameTalkMessage == null)
                    {
                        System.Threading.Thread.Sleep(5);   // ignore as the queue has been cleared
                    }
                    else
                    {
                        ProcessMessage(gameTalkMessage);
                    }
                }
                catch(Exception exception)
                {
                    System.Threading.Thread.Sleep(5);
                    System.Diagnostics.Trace.WriteLine("ClientContext.Start(): Exception: " + exception.Message + System.Environment.NewLine + exception.StackTrace);
                }
            }
        }
        
        /// <summary>
        /// Clears mRun, then pulses under the lock so a loop blocked in Wait wakes, finds mRun
        /// false and returns. A message already being processed finishes, but queued messages stay
        /// until DeregisterAndClear.
        /// </summary>
        public void Stop()     // stop this thread from trying to process messages
        {
            mRun    = false;   // thread processing game talk queue will now return

            lock(mGameTalkMessagesToProcess)
            {
                System.Threading.Monitor.Pulse(mGameTalkMessagesToProcess);
            }
        }
        
        /// <summary>
        /// Called from other threads. The pulse wakes the loop in Start if it is waiting.
        /// </summary>
        public void AddMessageToQueue(GameTalkMessage message)
        {
            lock(mGameTalkMessagesToProcess)
            {
                mGameTalkMessagesToProcess.Enqueue(message);
                System.Threading.Monitor.Pulse(mGameTalkMessagesToProcess);
            }
        }
        
        /// <summary>
        /// A volatile write, so the processing thread sees the new root on its next request.
        /// </summary>
        public void SetFilePathRoot(string filePathRoot)
        {
            mFileRoot = filePathRoot;
        }

        /// <summary>
        /// The delegate type that gives FileNotificationResponse this context's path resolution.
        /// </summary>
        public delegate string AppendFileRootDelegate(string filePath);

        public string TentativeFileRoot
        {
            // threading: read and write of string should be an atomic operation
            get
            {
                return mTentativeFileRoot;
            }
            set
            {
                mTentativeFileRoot = value;
            }
        }

        /// <summary>
        /// Prefixes the path with the current root using Path.Combine. For example, root C:\data
        /// and a\b.txt give C:\data\a\b.txt.
        /// </summary>
        private string AppendRootToFilePath(string filePath)
        {
            if (mFileRoot != null)  // if a file path root has been selected then it needs to be placed at the start of the file path
                filePath = System.IO.Path.Combine(mFileRoot, filePath);

            return filePath;
        }

        /// <summary>
        /// Closes every open upload file and drops the buffers, then empties the pending queue
        /// under its lock. After that it removes all notification listeners and queued
        /// notifications, waits for pending finalizers and forces a collection.
        /// </summary>
        public void DeregisterAndClear()
        {
            foreach(FileBuffer fileBuffer in mFileBuffers.Values)
                fileBuffer.CloseFileStream();
            mFileBuffers.Clear();
            lock(mGameTalkMessagesToProcess)
            {
                mGameTalkMessagesToProcess.Clear();
            }
            mFileNotificationResponse.DeregisterListeners(null);
            mFileNotificationResponse.ClearNotificationQueue(null);

            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }
    }

    /// <summary>
    /// Collects one upload of known total size for mFilePath. In streaming mode bytes go straight
    /// to an open stream; otherwise they go into an in-memory array that WriteFile saves at the
    /// end. A one-second timer closes the stream whenever no bytes arrive in that time, and
    /// AddBytes reopens it in append mode when more data comes.
    /// </summary>
    internal class FileBuffer
    {
        /// <summary>
        /// Allocated only when not streaming.
        /// </summary>
        private byte[]              mByteArray              = null;
        private string              mFilePath               = "";
        /// <summary>
        /// Counts the bytes received so far in either mode; IsFull compares it with mByteArraySize.
        /// </summary>
        private int                 mByteArrayIndex         = 0;
        private uint                mByteArraySize          = 0;
        private bool                mOverwrite              = true;
        private bool                mStreamingMode          = true;
        /// <summary>
        /// Shared with the timer's Elapsed handler, which runs on a pool thread, hence the locks on
        /// it. It is null once closed.
        /// </summary>
        private System.IO.FileStream    mFileStream             = null;
        private System.Timers.Timer mCloseFileTimer         = null;

        /// <summary>
        /// Opens the file at once: Create truncates an existing file, while Append keeps it.
        /// FileStream needs a positive buffer size, so a total of zero is clamped to 1. The close
        /// timer starts here, so the file is released if the first data packet takes longer than a
        /// second.
        /// </summary>
        public FileBuffer(uint byteArraySize, string filePath, bool overwrite, bool streamingMode)
        {
            mByteArraySize      = byteArraySize;
            mStreamingMode      = streamingMode;
            mFilePath           = filePath;
            mOverwrite          = overwrite;
            CreateDirectoryIfNotExistent();
            if(mOverwrite)
            {
                mFileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, System.Math.Max((int)mByteArraySize, 1));
            }
            else
            {
                mFileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, System.Math.Max((int)mByteArraySize, 1));
            }

            if(!streamingMode)
            {
                mByteArray     = new byte[byteArraySize];
            }
            mCloseFileTimer     = new System.Timers.Timer(1000);      // close the file after 1s of end of transaction
            mCloseFileTimer.Elapsed += new System.Timers.ElapsedEventHandler(CloseFileStream);
            mCloseFileTimer.Start();
        }

        /// <summary>
        /// The timer handler. The timer keeps firing until CloseFileStream stops it.
        /// </summary>
        private void CloseFileStream(object sender, System.Timers.ElapsedEventArgs e)
        {
            CloseFileStream();
        }

        /// <summary>
        /// Stops the timer and closes the stream if one is open; later calls only stop the timer
        /// again. Any exception is swallowed, so the timer, completion, failure and clear-down
        /// paths never see a close error.
        /// </summary>
        internal void CloseFileStream()
        {
            try
            {
                mCloseFileTimer.Stop();
                if(mFileStream != null)
                {
                    lock(mFileStream)
                    {
                        mFileStream.Close();
                        mFileStream = null;
                    }
                }
            }
            catch
            {
                ;
            }
        }

        private void CreateDirectoryIfNotExistent()
        {
            // Everything before the last platform separator is taken as the directory. A path
            // without that separator names no directory, and nothing is created.
            int lastIndex = mFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            if(lastIndex != -1)
            {
                string  directoryStr = mFilePath.Substring(0, lastIndex);
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(directoryStr);
                if(!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
            }
        }



        /// <summary>
        /// Appends one packet. The timer is stopped during the write and restarted afterwards, so
        /// the one-second idle close counts from the last packet.
        /// </summary>
        public void AddBytes(byte[] byteArray)
        {
            mCloseFileTimer.Stop();

            if(!mStreamingMode)
            {
                // Array.Copy throws if the packets exceed the array sized at construction. The
                // caller's catch then drops this buffer.
                System.Array.Copy(byteArray, 0, mByteArray, mByteArrayIndex, byteArray.Length);
                mByteArrayIndex += byteArray.Length;
            }
            else
            {

                CreateDirectoryIfNotExistent();

                // Reopens the stream after the idle timer closed it. The file is truncated only if
                // overwrite was requested and nothing has been written yet; otherwise it is
                // appended to, which keeps earlier packets.
                if(mFileStream == null)
                {
                    if(mOverwrite && mByteArrayIndex == 0)
                    {
                        mFileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, byteArray.Length);
                    }
                    else if(mFileStream == null)
                    {
                        mFileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, byteArray.Length);
                    }
                }
                lock(mFileStream)
                {
                    mFileStream.Write(byteArray, 0, byteArray.Length);
                    
                }
                mByteArrayIndex += byteArray.Length;
                // Once the announced size is reached, the data is flushed and the file closed at
                // once instead of waiting for the timer.
                if(IsFull)
                {
                    mFileStream.Flush();
                    CloseFileStream();
                }
            }
            // Restarted even after completion. The later Elapsed call finds no stream and only
            // stops the timer.
            mCloseFileTimer.Start();
        }

        /// <summary>
        /// Uses exact equality. With 1000 bytes announced, packets of 600 and 400 make the buffer
        /// full, but 600 and 600 go past the total and never report full.
        /// </summary>
        public bool IsFull
        {
            get
            {
                return mByteArrayIndex == mByteArraySize;
            }
        }

        /// <summary>
        /// Used only in memory mode. It writes the whole array in one call, truncating or appending
        /// according to the overwrite choice.
        /// </summary>
        public void WriteFile()
        {
            if(mStreamingMode)
                return;

            CreateDirectoryIfNotExistent();

            System.IO.FileStream fileStream = null;
            if(mOverwrite)
            {
                fileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Create);
            }
            else
            {
                fileStream = new System.IO.FileStream(mFilePath, System.IO.FileMode.Append);
            }

            fileStream.Write(mByteArray, 0, mByteArray.Length);
            fileStream.Flush();
            fileStream.Close();
        }
    }
}
