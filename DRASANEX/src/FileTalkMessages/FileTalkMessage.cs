/*
 * Holds shared FileTalk constants: a server ID, channel name prefixes, numbered message kinds, and
 * bit-flag sets for file attributes, change-notification filters and change events.
 */
using System;

namespace DRASANEX.FileTalkMessages
{
    public class FileTalkMessage
    {
        public const string sFileTalkServerID = "Service.FileTalk";

        public const string sFileTalkChannelPrefix = "FileTalk";
        public const string sFileTalkTransactionChannelPrefix = "FileTalk.Transaction";
        public const string sFileTalkConfigChannel = "FileTalk.Config";

        public enum MessageID
        {
            /// <summary>
            /// No values are given explicitly, so members are numbered from 0 in order, from
            /// FileInfoRequest = 0 to AcceptTentativeFileRoot = 12. Reordering them changes those
            /// numbers.
            /// </summary>
            FileInfoRequest,
            FileInfoResponse,
            GetFileRequest,
            GetFileResponse,
            SendFileRequest,
            SendFileResponse,
            FileNotificationRequest,
            FileNotificationResponse,
            SetClientFileRoot,
            RemoveClientFileRoot,
            InitMessage,
            SetTentativeFileRoot,
            AcceptTentativeFileRoot
        };

        public enum FileFlags
        {
            /// <summary>
            /// Each member is a single bit, so values can be combined with bitwise OR.
            /// </summary>
            IsDirectory = 0x01,
            ReadOnly = 0x02,
            Blah = 0x04,
            Blah2 = 0x08
        };

        public enum NotifyFilterFlags
        {
            /// <summary>
            /// Each member is a distinct bit, so filters can be combined.
            /// </summary>
            FileName = 0x0001,
            DirectoryName = 0x0002,
            Attributes = 0x0004,
            Size = 0x0008,
            LastWrite = 0x0010,
            LastAccess = 0x0020,

            CreationTime = 0x0040,
            Security = 0x0100
        };

        public enum EventHandler
        {
            /// <summary>
            /// INVALID is 0, with no event bit set. The other members are single bits.
            /// </summary>
            INVALID = 0,

            Changed = 0x0001,
            Created = 0x0002,
            Deleted = 0x0004,
            Renamed = 0x0008
        };
    }
}
