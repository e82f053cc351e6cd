/*
 * Turns each watch request into a FileSystemWatcher on the request's path, resolved through the
 * client's file-root delegate, and keeps one watcher per resolved path so a repeat request
 * replaces the earlier watcher. Watcher events arrive on threads of their own and go through
 * QueueNotification, which builds the reply on the request's channel and sends it to the single
 * target given at construction, one send at a time under the queue lock. DeregisterListeners and
 * ClearNotificationQueue filter by the resolved path, or act on everything when given null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.FileTalkMessages;

namespace DRASANEX.FileTalk
{
    /// <summary>
    /// Watches the paths a client names in FileNotificationRequests and sends that client a
    /// FileNotificationResponse for each change: message id, error bytes, the
    /// FileTalkMessage.EventHandler value, the full path (and, for a rename, the old full path).
    /// </summary>
    public class FileNotificationResponse
    {
        /// <summary>
        /// Every notification goes to this GameTalk target, whatever channel the request came on.
        /// </summary>
        private string                                          mTarget;
        private ClientContext.AppendFileRootDelegate            mAppendFileRootDelegate;
        /// <summary>
        /// Volatile because the watcher event threads read it; it sets the byte order of the
        /// message id and event values.
        /// </summary>
        private volatile bool                                   mBigEndian          = true;
        private Dictionary<string, FileSystemWatcher>           mListeners          = new Dictionary<string, FileSystemWatcher>();
        /// <summary>
        /// Each entry keeps the watched path next to its message so ClearNotificationQueue can drop
        /// one path's entries.
        /// </summary>
        private Queue<KeyValuePair<string, GameTalkMessage>>    mNotificationQueue  = new Queue<KeyValuePair<string, GameTalkMessage>>();

        public FileNotificationResponse(string target, ClientContext.AppendFileRootDelegate appendFileRootDelegate)
        {
            mTarget                 = target;
            mAppendFileRootDelegate = appendFileRootDelegate;
        }

        public bool BigEndian
        {
            get { return mBigEndian; }
            set { mBigEndian = value; }
        }

        // keys: message id, replyTo (content: path of a folder or file), notify filter flags (FileTalkMessage.NotifyFilterFlags as a number)
        public void RespondToFileNotification(GameTalkMessage message)
        {
            // Keys 0 to 2 are read below, so fewer keys throw before any watcher exists.
            if(message.NumberOfKeys < 3)
                throw new ArgumentException("FileNotificationRequest needs a path and notify filter flags");

            string              filePath    = mAppendFileRootDelegate(message.GetContentAsString(1));
            // The number is cast through NotifyFilterFlags into NotifyFilters unchanged, so each
            // flag must have the same value as its NotifyFilters counterpart.
            NotifyFilters       notifyFilter = (NotifyFilters)(FileTalkMessage.NotifyFilterFlags)Convert.ToInt32(message.GetKey(2));
            string              channelId   = message.ChannelId;

            FileSystemWatcher   watcher     = null;
            // A path that is a file or does not exist takes the else branch: for a resolved path
            // C:\root\save.dat the watcher watches C:\root for the name save.dat.
            if(Directory.Exists(filePath))
                watcher = new FileSystemWatcher(filePath);
            else
                watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));   // a single file: watch its folder for its name

            watcher.NotifyFilter    = notifyFilter;
            // Each handler captures the resolved path and the request's channel, so replies go
            // back on that channel and stay tagged for ClearNotificationQueue.
            watcher.Changed         += delegate(object sender, FileSystemEventArgs e) { QueueNotification(filePath, channelId, FileTalkMessage.EventHandler.Changed, e.FullPath, null); };
            watcher.Created         += delegate(object sender, FileSystemEventArgs e) { QueueNotification(filePath, channelId, FileTalkMessage.EventHandler.Created, e.FullPath, null); };
            watcher.Deleted         += delegate(object sender, FileSystemEventArgs e) { QueueNotification(filePath, channelId, FileTalkMessage.EventHandler.Deleted, e.FullPath, null); };
            watcher.Renamed         += delegate(object sender, RenamedEventArgs e) { QueueNotification(filePath, channelId, FileTalkMessage.EventHandler.Renamed, e.FullPath, e.OldFullPath); };
            watcher.EnableRaisingEvents = true;

            // Any watcher already held for this path is stopped and disposed first, so the new one
            // replaces it rather than adding a second.
            DeregisterListeners(filePath);
            lock(mListeners)
            {
                mListeners[filePath] = watcher;
            }
        }

        private void QueueNotification(string watchedPath, string channelId, FileTalkMessage.EventHandler eventHandler, string fullPath, string oldFullPath)
        {
            GameTalkMessage notification = new GameTalkMessage(channelId);
            // Key positions are fixed: 0 the message id, 1 the error, 2 the event, then the path
            // keys.
            notification.AddKeyContentAsBinary("", ClientContext.GetEnumIndexBytes((int)FileTalkMessage.MessageID.FileNotificationResponse, mBigEndian)); // message id
            notification.AddKeyContentAsBinary("", new byte[0]);                                                                                        // no error
            notification.AddKeyContentAsBinary("EventHandler", ClientContext.GetEnumIndexBytes((int)eventHandler, mBigEndian));                         // what happened
            notification.AddKeyContentAsString("FullPath", fullPath);
            // Only the Renamed handler passes an old path; the others pass null.
            if(oldFullPath != null)
                notification.AddKeyContentAsString("OldFullPath", oldFullPath);

            // queued and sent in order, as the watcher's events may come from several threads
            lock(mNotificationQueue)
            {
                mNotificationQueue.Enqueue(new KeyValuePair<string, GameTalkMessage>(watchedPath, notification));
                // The queue is emptied inside the same lock that filled it, so messages leave in
                // the order their events took the lock.
                while(mNotificationQueue.Count > 0)
                {
                    GameTalkManager.Instance.Send(mTarget, mNotificationQueue.Dequeue().Value);
                }
            }
        }

        // filePath null: every listener
        public void DeregisterListeners(string filePath)
        {
            lock(mListeners)
            {
                // Keys are copied first because removing from a Dictionary while enumerating it
                // throws.
                List<string> paths = new List<string>(mListeners.Keys);
                foreach(string path in paths)
                {
                    if(filePath == null || path == filePath)
                    {
                        // Events are switched off before Dispose so no new event is raised on a
                        // watcher being torn down.
                        mListeners[path].EnableRaisingEvents = false;
                        mListeners[path].Dispose();
                        mListeners.Remove(path);
                    }
                }
            }
        }

        // filePath null: every queued notification
        public void ClearNotificationQueue(string filePath)
        {
            lock(mNotificationQueue)
            {
                // The count is taken first so each entry is looked at once: with A, B, A queued
                // and filePath A, both A entries are dropped and B is re-enqueued, keeping the
                // survivors' order.
                int count = mNotificationQueue.Count;
                for(int i = 0; i < count; i++)
                {
                    KeyValuePair<string, GameTalkMessage> notification = mNotificationQueue.Dequeue();
                    if(filePath != null && notification.Key != filePath)
                        mNotificationQueue.Enqueue(notification);
                }
            }
        }
    }
}
