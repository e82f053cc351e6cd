/*
 * ServerEventManager delivers each logging event to ServerEventReceiver, which holds the object's
 * lock, reopens any closed writer, and writes one prefixed line to the misc, connections or
 * traffic file by event type. Traffic writes also check the file's size and, past the cap, run the
 * swap with the monitor on the same thread. ClearLog closes and deletes all three files, and the
 * next event creates them empty again; Dispose unregisters the handler and closes the writers but
 * keeps the files.
 */
using System;
using System.IO;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// The classic logger the monitor's FileIOReader reads: three text files (misc, connections,
    /// traffic) in CommonApplicationData/GameTalkServer/. When Configuration.LimitLogFileSize() is
    /// set and the traffic file passes its cap, the traffic file is swapped: the server creates
    /// WaitForMonitorToDelete.txt, the monitor deletes it and creates WaitForServerToDelete.txt,
    /// the server moves the traffic file aside, starts an empty one and deletes the monitor's file.
    /// </summary>
    internal class FileLogger : ILogger
    {
        /// <summary>
        /// Ends with a separator, which the sync file paths rely on, since they are built by plain
        /// string concatenation with mLoggingPath.
        /// </summary>
        public static readonly string kDefaultLoggingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameTalkServer\\");
        private const string mSyncFileForMonitorToDelete = "WaitForMonitorToDelete.txt";
        private const string mSyncFileForServerToDelete = "WaitForServerToDelete.txt";

        internal FileLogger()
            : this(kDefaultLoggingPath)
        {
        }

        internal FileLogger(string loggingPath)
            : this(loggingPath, "GameTalkServer.txt", "GameTalkServerTraffic2.txt", "GameTalkServerConnections.txt")
        {
        }

        internal FileLogger(string loggingPath
            , string miscLogFilename
            , string trafficLogFilename
            , string connectionsLogFilename
            )
        {
            mLoggingPath = loggingPath;
            mMiscFileName = Path.Combine(loggingPath, miscLogFilename);
            mTrafficFileName = Path.Combine(loggingPath, trafficLogFilename);
            // GameTalkServerTraffic2.txt loses its extension, then its trailing 2 characters, and
            // gets 1.txt appended, giving GameTalkServerTraffic1.txt.
            mOldTrafficFileName = Path.Combine(loggingPath, Path.GetFileNameWithoutExtension(trafficLogFilename).TrimEnd('2') + "1.txt");
            mConnectionsFileName = Path.Combine(loggingPath, connectionsLogFilename);

            try
            {
                // A failure to create the folder or delete the misc file is ignored; StartListener
                // below then logs its own failure to open.
                Directory.CreateDirectory(loggingPath);
                // A new misc file tells a running monitor that the logs restarted.
                File.Delete(mMiscFileName);
            }
            catch { }
            // Writers are opened before the handler is registered, so the first event finds them
            // ready.
            StartListener();

            mLoggerEventHandler = new LoggingEventHandler(this.ServerEventReceiver);
            // From here events can arrive on other threads, which is why the receiver and Dispose
            // lock this object.
            ServerEventManager.LoggerRegister(mLoggerEventHandler);
        }

        ~FileLogger()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Keeps the finalizer from running again after an explicit Dispose; a second Dispose
            // finds null writers, which CloseWriter skips.
            GC.SuppressFinalize(this);
            ServerEventManager.LoggerUnregister(mLoggerEventHandler);
            lock (this)
            {
                // false keeps the files on disk for the monitor to read.
                CloseWriter(ref mMiscWriter, mMiscFileName, false);
                CloseWriter(ref mConnectionsWriter, mConnectionsFileName, false);
                CloseWriter(ref mTrafficWriter, mTrafficFileName, false);
            }
        }

        private static StreamWriter OpenWriter(string fileName, FileMode fileMode)
        {
            // ReadWrite and Delete sharing lets the monitor read the files and delete them while
            // they are open, and AutoFlush puts each line in the file at once.
            StreamWriter writer = new StreamWriter(new FileStream(fileName, fileMode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
            writer.AutoFlush = true;
            return writer;
        }

        private void StartListener()
        {
            try
            {
                // Only null writers are opened, so calling this on each event is cheap and a
                // failed open is retried on the next event; FileMode.Create truncates an existing
                // file.
                if (null == mMiscWriter)
                    mMiscWriter = OpenWriter(mMiscFileName, FileMode.Create);
                if (null == mConnectionsWriter)
                    mConnectionsWriter = OpenWriter(mConnectionsFileName, FileMode.Create);
                if (null == mTrafficWriter)
                    mTrafficWriter = OpenWriter(mTrafficFileName, FileMode.Create);
            }
            catch (Exception ex)
            {
                TcpServer.DebugLog("[FileLogger.StartListener] exception: " + ex.Message);
            }
        }

        private bool CloseWriter(ref StreamWriter streamWriter, string fileName, bool deleteFile)
        {
            try
            {
                if (null != streamWriter)
                    streamWriter.Close();
                // Set to null before any delete so StartListener reopens the file later.
                streamWriter = null;
                if (deleteFile)
                    File.Delete(fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ClearLog deletes the three files; the next event starts them again.
        /// </summary>
        private void StopListener()
        {
            CloseWriter(ref mMiscWriter, mMiscFileName, true);
            CloseWriter(ref mConnectionsWriter, mConnectionsFileName, true);
            CloseWriter(ref mTrafficWriter, mTrafficFileName, true);
        }

        /// <summary>
        /// Writes each logging event as a prefixed line of the matching file, as NamedPipesLogger does.
        /// </summary>
        public void ServerEventReceiver(Object sender, LoggingEventArgs e)
        {
            lock (this)
            {
                // ClearLog returns without reopening, so the files stay absent until the next
                // event.
                if (LoggingEventType.ClearLog == e.Type)
                {
                    StopListener();
                    return;
                }

                StartListener();

                // A null Param gives an empty text; any other is converted with ToString and
                // trimmed.
                string text = (null == e.Param) ? string.Empty : e.Param.ToString().Trim();
                switch (e.Type)
                {
                    case LoggingEventType.LogConnection:
                        Write(mConnectionsWriter, "Connection: " + text);
                        break;
                    case LoggingEventType.LogConnectionName:
                        Write(mConnectionsWriter, "TargetName: " + text);
                        break;
                    case LoggingEventType.LogDisconnection:
                        Write(mConnectionsWriter, "Disconnection: " + text);
                        break;
                    case LoggingEventType.LogMessageReceived:
                        // Message traffic is skipped at NO_MESSAGE_LOGGING, while LogHiddenMessage
                        // below is written at any level.
                        if (LoggingLevel.NO_MESSAGE_LOGGING != ConfigReader.Instance.LogLevel)
                            TrafficWrite("MessageReceived: " + text);
                        break;
                    case LoggingEventType.LogMessageSent:
                        if (LoggingLevel.NO_MESSAGE_LOGGING != ConfigReader.Instance.LogLevel)
                            TrafficWrite("MessageSent: " + text);
                        break;
                    case LoggingEventType.LogComment:
                        // Only comment lines carry a local time stamp.
                        Write(mMiscWriter, String.Format("Comment: At {0} {1}", DateTime.Now, text));
                        break;
                    case LoggingEventType.LogHiddenMessage:
                        TrafficWrite("DoNotDisplay: " + text);
                        break;
                    case LoggingEventType.LogStartProcess:
                        Write(mMiscWriter, "StartProcess: " + text);
                        break;
                    case LoggingEventType.LogConfiguration:
                        Write(mMiscWriter, "Configuration: " + text);
                        break;
                }
            }
        }

        private static void Write(StreamWriter writer, string text)
        {
            try
            {
                // A writer left null by a failed open is skipped; exceptions go to DebugLog
                // instead of back to the event's sender.
                if (null != writer)
                    writer.WriteLine(text);
            }
            catch (Exception ex)
            {
                TcpServer.DebugLog("[FileLogger.Write] exception: " + ex.Message);
            }
        }

        private void TrafficWrite(string text)
        {
            Write(mTrafficWriter, text);
            try
            {
                // A monitor that answered after the server stopped waiting still gets its file deleted.
                if (File.Exists(mLoggingPath + mSyncFileForServerToDelete))
                    File.Delete(mLoggingPath + mSyncFileForServerToDelete);

                // The size is checked after each traffic write: with the cap of 10,485,760 bytes,
                // a write that takes the file from 10,485,700 to 10,485,800 bytes starts a swap,
                // if LimitLogFileSize allows it.
                if ((null != mTrafficWriter) && (mTrafficWriter.BaseStream.Length > mMaxTrafficFileSize) && Configuration.Instance.LimitLogFileSize())
                    SwapTrafficFile();
            }
            catch (Exception ex)
            {
                TcpServer.DebugLog("[FileLogger.TrafficWrite] exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The handshake with the monitor; with no monitor answering within two seconds the file
        /// is swapped anyway.
        /// </summary>
        private void SwapTrafficFile()
        {
            string monitorFile = mLoggingPath + mSyncFileForMonitorToDelete;
            string serverFile = mLoggingPath + mSyncFileForServerToDelete;

            // The handle is closed at once so the monitor can delete the file.
            File.Create(monitorFile).Close();
            // One deadline serves both waits, so the whole handshake waits about two seconds at
            // most.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(2);
            while (File.Exists(monitorFile) && (DateTime.UtcNow < giveUp))
                Thread.Sleep(10);
            // A file still present means the monitor did not answer, so the server removes its own
            // file; otherwise it waits for the monitor's reply file.
            if (File.Exists(monitorFile))
                File.Delete(monitorFile);
            else
            {
                while (!File.Exists(serverFile) && (DateTime.UtcNow < giveUp))
                    Thread.Sleep(10);
            }

            // The writer is closed before the copy, the copy overwrites any earlier old file, and
            // reopening with Create starts the traffic file empty.
            CloseWriter(ref mTrafficWriter, mTrafficFileName, false);
            File.Copy(mTrafficFileName, mOldTrafficFileName, true);
            mTrafficWriter = OpenWriter(mTrafficFileName, FileMode.Create);

            if (File.Exists(serverFile))
                File.Delete(serverFile);
        }

        /// <summary>
        /// The traffic file's cap in bytes.
        /// </summary>
        internal long mMaxTrafficFileSize = 10 * 1024 * 1024;

        /// <summary>
        /// Kept so Dispose unregisters the same delegate instance that was registered.
        /// </summary>
        private LoggingEventHandler mLoggerEventHandler = null;
        private readonly string mLoggingPath;
        private readonly string mMiscFileName;
        private readonly string mTrafficFileName;
        private readonly string mOldTrafficFileName;
        private readonly string mConnectionsFileName;
        /// <summary>
        /// Each writer is null while its file is closed; all three are used under the lock on this
        /// object.
        /// </summary>
        private StreamWriter mMiscWriter = null;
        private StreamWriter mConnectionsWriter = null;
        private StreamWriter mTrafficWriter = null;
    }
}
