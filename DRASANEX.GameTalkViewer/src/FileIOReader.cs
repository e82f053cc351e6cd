/*
 * Polls three files that a server writes under the common application data folder and passes the
 * bytes appended since the last read to callbacks supplied by the owner. A timer ticks every 100
 * ms. The timer and a file watcher both use the given UI element as their synchronizing object, so
 * their handlers run on that element's thread. Each tick first answers the server's file-swap
 * handshake. It then reads the connections and misc files, and the traffic file only while the
 * owner reports connections. It then calls the callbacks in a fixed order: suspend layout,
 * connections, traffic, misc, resume layout. One byte offset per file persists between ticks and
 * is reset to zero when files go missing, shrink or are swapped.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.IO;
using System.Security.Permissions;

namespace DRASANEX.GameTalkViewer
{
    class FileIOReader
    {
        private System.Timers.Timer mTimer = null;
        /// <summary>
        /// Used as the SynchronizingObject of both the timer and the watcher, so Elapsed and
        /// Deleted are marshalled to this element's thread and the callbacks can touch controls
        /// directly.
        /// </summary>
        private System.ComponentModel.ISynchronizeInvoke mUIElementForThreading;
        private CommonCallbacks.SuspendLayoutOfPanelsDelegate mSuspendLayoutOfPanelsDelegate = null;
        private CommonCallbacks.HaveConnectionsDelegate mHaveConnectionsDelegate = null;
        private CommonCallbacks.ShowNoClientsConnectedDelegate mShowNoClientsConnectedDelegate = null;
        private CommonCallbacks.ResumeLayoutOfPanelsDelegate mResumeLayoutOfPanelsDelegate = null;
        private CommonCallbacks.ProcessMiscDelegate mProcessMiscDelegate = null;
        private CommonCallbacks.ProcessConnectionsDelegate mProcessConnectionsDelegate = null;
        private CommonCallbacks.ProcessTrafficDelegate mProcessTrafficDelegate = null;
        /// <summary>
        /// Its filter is set to the misc file only, so deleting the connections or traffic file
        /// raises no event here; the existence check in ProcessFileContent catches those cases
        /// instead.
        /// </summary>
        private System.IO.FileSystemWatcher mFileSystemWatcher = new System.IO.FileSystemWatcher();
        
        /// <summary>
        /// 10,485,760 = 10 × 1024 × 1024. A single read returns at most this many bytes; any older
        /// unread bytes beyond that are skipped.
        /// </summary>
        private long MAX_BUFFER_SIZE = 10485760L;           // 10 MB

        /// <summary>
        /// Keeps its trailing backslash because the sync file paths below are built by plain string
        /// concatenation with it.
        /// </summary>
        private static readonly string mPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameTalkServer\\");
        /// <summary>
        /// Handshake: the server creates this file before swapping files, and
        /// CheckForGameTalkServerFileSwap deletes it. It then creates the file below and waits for
        /// that one to disappear.
        /// </summary>
        private const string mSyncFileForMonitorToDelete = "WaitForMonitorToDelete.txt";
        private const string mSyncFileForServerToDelete = "WaitForServerToDelete.txt";
        
        private static readonly string mMiscFileName = Path.Combine(mPath, "GameTalkServer.txt");
        /// <summary>
        /// Offset of the next unread byte in the misc file. The stream fields stay null between
        /// reads because GetLatestUpdatesToFile closes and nulls them each time.
        /// </summary>
        private long mMiscPositionInFile = 0L;
        private FileStream mMiscStream = null;

        private readonly string mTrafficFile2Name = Path.Combine(mPath, "GameTalkServerTraffic2.txt");
        private long mTrafficPositionInFile = 0L;
        
        private FileStream mTrafficStream = null;
        private readonly string mConnectionsFileName = Path.Combine(mPath, "GameTalkServerConnections.txt");
        private long mConnectionsPositionInFile = 0L;
        private FileStream mConnectionsStream = null;

        /// <summary>
        /// Both setters use mTimer, which the constructor always creates, so they work on any
        /// constructed instance.
        /// </summary>
        public double TimerInterval { set { mTimer.Interval = value; } }
        public bool TimerEnabled { set { mTimer.Enabled = value; } }

        public FileIOReader(System.ComponentModel.ISynchronizeInvoke uiElementForThreading, CommonCallbacks.SuspendLayoutOfPanelsDelegate suspendLayoutOfPanelsDelegate, CommonCallbacks.ResumeLayoutOfPanelsDelegate resumeLayoutOfPanelsDelegate, CommonCallbacks.HaveConnectionsDelegate haveConnectionsDelegate, CommonCallbacks.ShowNoClientsConnectedDelegate showNoClientsConnectedDelegate, CommonCallbacks.ProcessMiscDelegate processMiscDelegate, CommonCallbacks.ProcessConnectionsDelegate processConnectionsDelegate, CommonCallbacks.ProcessTrafficDelegate processTrafficDelegate)
        {
            // The directory must exist before InitializeFileSystemWatcher sets the watcher's Path,
            // which throws for a missing directory.
            if (!System.IO.Directory.Exists(mPath))
            {
                System.IO.Directory.CreateDirectory(mPath);
            }

            mUIElementForThreading = uiElementForThreading;
            mSuspendLayoutOfPanelsDelegate = suspendLayoutOfPanelsDelegate;
            mHaveConnectionsDelegate = haveConnectionsDelegate;
            mShowNoClientsConnectedDelegate = showNoClientsConnectedDelegate;
            mResumeLayoutOfPanelsDelegate = resumeLayoutOfPanelsDelegate;
            mProcessMiscDelegate = processMiscDelegate;
            mProcessConnectionsDelegate = processConnectionsDelegate;
            mProcessTrafficDelegate = processTrafficDelegate;

            InitializeFileSystemWatcher();

            mTimer = new System.Timers.Timer(100);     // update every 100 milliseconds
            mTimer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            //--------------------------------------------------------------------
            // Explicitly specify that this Timer will be synchronized to the UI
            //--------------------------------------------------------------------
            mTimer.SynchronizingObject = uiElementForThreading;
            // The synchronizing object is set before Start, so even the first tick runs on the UI
            // thread.
            mTimer.Start();
        }

        private void InitializeFileSystemWatcher()
        {
            mFileSystemWatcher.Filter = "GameTalkServer.txt";
            mFileSystemWatcher.NotifyFilter = 
                NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // Under Mono a watcher on a path with the trailing separator raises no events.
            mFileSystemWatcher.Path = mPath.TrimEnd('\\');
            mFileSystemWatcher.SynchronizingObject = mUIElementForThreading;
            // Resets the read offsets when the misc file is deleted; the Created handler below
            // does nothing.
            mFileSystemWatcher.Deleted += new FileSystemEventHandler(FileSystemWatcher_Deleted);
            mFileSystemWatcher.Created += new FileSystemEventHandler(FileSystemWatcher_Created);
            
            mFileSystemWatcher.EnableRaisingEvents = true;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The swap check runs before reading, so a traffic offset reset by a swap takes effect
            // on this same tick.
            CheckForGameTalkServerFileSwap();

            ProcessFileContent();
        }

        /// <summary>
        /// Reads the bytes added to the file since the last read. If the file cannot be read,
        /// it will be tried again on the next timer tick.
        /// </summary>
        /// <returns></returns>
        private byte[] GetLatestUpdatesToFile(ref System.IO.FileStream fileStream, string fileName, ref long positionInFile)
        {
            // Stays null when nothing new is read: the file is missing, unchanged or unreadable.
            // Callers may therefore receive null rather than an empty array.
            byte[] bytes = null;
            try
            {
                // The finally block always nulls the stream, so it is null on entry unless a
                // caller passes an open stream; in that case nothing is read.
                if (null == fileStream)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    //-------------------------------------------------------
                    // Skip the updates if there are no changed since our last update
                    //-------------------------------------------------------
                    if (fileInfo.Exists && (fileInfo.Length == positionInFile))
                    {
                        // Unchanged length means no new bytes, so the file is not even opened.
                        return bytes;
                    }
                    if (File.Exists(fileName))
                    {
                        //----------------------------------------------------------------------------
                        // open file shared for reading
                        //----------------------------------------------------------------------------
                        fileStream = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    }
                    else
                    {
                        // A missing file restarts reading at byte 0 when it reappears.
                        positionInFile = 0;
                    }

                    if (null != fileStream)
                    {
                        // A file that shrank below the saved position was recreated, so it is read
                        // again from the start.
                        if (fileStream.Length < positionInFile)
                            positionInFile = 0;
                        // Example of the cap: position 1,000 and length 20,000,000 give 19,999,000
                        // bytes. The position jumps by 9,513,240 to 9,514,240, 10,485,760 bytes
                        // are read, and the position ends at 20,000,000.
                        long bytesLength = fileStream.Length - positionInFile;

                        //--------------------------------------------
                        // If there are too many bytes, skip the oldest ones
                        //--------------------------------------------
                        if (bytesLength > MAX_BUFFER_SIZE)
                        {
                            positionInFile += (bytesLength - MAX_BUFFER_SIZE);

                            bytesLength = MAX_BUFFER_SIZE;
                        }

                        //-------------------------------------------------------
                        // Get only the updated info that we haven't read in yet from the file
                        //-------------------------------------------------------
                        bytes = new byte[bytesLength];
                        fileStream.Seek(positionInFile, SeekOrigin.Begin);
                        // The cast to int holds because bytesLength never exceeds MAX_BUFFER_SIZE.
                        fileStream.Read(bytes, 0, (int)bytesLength);
                        positionInFile += bytesLength;
                    }
                }
                else
                {
                    //--------------------------------------------------------------
                    // The file is locked. Try again next timer tick.
                    //--------------------------------------------------------------
                }
            }
            catch
            {
                //------------------------------------------------
                // This can occur if the file is being written to in the server
                // or being swapped in the server
                //------------------------------------------------
            }
            finally
            {
                // Closing after every read keeps the file from staying open between ticks, so the
                // server can write, swap or delete it.
                if (null != fileStream)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch { }

                    fileStream = null;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Public, and also run by every timer tick. Layout is suspended around all three callbacks
        /// so the panels redraw once per tick.
        /// </summary>
        public void ProcessFileContent()
        {
            mSuspendLayoutOfPanelsDelegate();
            // These start as empty arrays so callbacks get an empty buffer when the files are
            // missing, but a read that finds nothing replaces them with null.
            byte[] miscBuffer = new byte[0];
            byte[] connectionsBuffer = new byte[0];
            byte[] trafficBuffer = new byte[0];
            try
            {
                // All three files must exist. If any one is missing, every offset is reset so
                // reading restarts from the beginning once the server recreates them.
                if (System.IO.File.Exists(mMiscFileName) && System.IO.File.Exists(mConnectionsFileName) && System.IO.File.Exists(mTrafficFile2Name))
                {
                    connectionsBuffer = GetLatestUpdatesToFile(
                        ref mConnectionsStream,
                        mConnectionsFileName,
                        ref mConnectionsPositionInFile);
                    
                    miscBuffer = GetLatestUpdatesToFile(
                        ref mMiscStream,
                        mMiscFileName,
                        ref mMiscPositionInFile);

                    // Without connections the traffic offset does not move, so the backlog is read
                    // later, capped at MAX_BUFFER_SIZE.
                    if (mHaveConnectionsDelegate())
                    {
                        trafficBuffer = GetLatestUpdatesToFile(
                            ref mTrafficStream,
                            mTrafficFile2Name,
                            ref mTrafficPositionInFile);
                    }
                }
                else
                {
                    mConnectionsPositionInFile = 0L;
                    mTrafficPositionInFile = 0L;
                    mMiscPositionInFile = 0L;
                    // true asks the owner to clear its misc list box as well.
                    mShowNoClientsConnectedDelegate(true);
                }
            }
            catch
            {
            }

            // The callbacks are called on every tick, even when nothing new was read.
            mProcessConnectionsDelegate(connectionsBuffer);
            // A true result from the traffic callback drops this reference and forces a full
            // collection.
            if (mProcessTrafficDelegate(trafficBuffer))
            {
                trafficBuffer = null;
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }

            mProcessMiscDelegate(miscBuffer);

            mResumeLayoutOfPanelsDelegate();
        }

        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
        }

        /// <summary>
        /// Raised only for the misc file because of the filter. It resets all three offsets, as a
        /// missing file does in ProcessFileContent.
        /// </summary>
        private void FileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            mShowNoClientsConnectedDelegate(true);

            mConnectionsPositionInFile = 0L;
            mTrafficPositionInFile = 0L;
            mMiscPositionInFile = 0L;
        }

        /// <summary>
        /// Retries until the server's sync file is gone or deleted, yielding with Sleep(0) between
        /// attempts. It has no time limit and runs on the UI thread.
        /// </summary>
        private void DeleteFileCreatedByServer()
        {
            bool done = false;
            while (!done)
            {
                try
                {
                    if (System.IO.File.Exists(mPath + mSyncFileForMonitorToDelete))
                    {
                        System.IO.File.Delete(mPath + mSyncFileForMonitorToDelete);
                    }

                    done = true;
                }
                catch (System.Exception)
                {
                    Thread.Sleep(0);
                }
            }
        }

        private void CheckForGameTalkServerFileSwap()
        {
            if (File.Exists(mPath + mSyncFileForMonitorToDelete))
            {
                // The server's file must be gone before this side's file is created, which signals
                // the server to proceed with the swap.
                DeleteFileCreatedByServer();

                // Create also takes over a sync file left from an earlier handshake.
                FileStream fs = new FileStream(mPath + mSyncFileForServerToDelete, FileMode.Create);   
                fs.Close();
                //--------------------------------------------------------------
                // Garbage collection needed to release the file lock
                //---------------------------------------------------------------
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                //--------------------------------------------
                // Wait until the server has deleted its sync file and finished the file swap, for
                // at most five seconds, so a stopped server does not freeze the window.
                //--------------------------------------------
                DateTime giveUp = DateTime.UtcNow.AddSeconds(5);
                while (File.Exists(mPath + mSyncFileForServerToDelete) && DateTime.UtcNow < giveUp)
                {
                    Thread.Sleep(0);
                }

                // Only the traffic offset is reset here; the other files rely on the shrink check
                // in GetLatestUpdatesToFile if they were truncated.
                mTrafficPositionInFile = 0L;        // reset our read through the file because the server reset the file to 0 length
            }
        }
    }
}
