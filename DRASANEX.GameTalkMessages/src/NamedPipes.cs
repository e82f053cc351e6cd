/*
 * Holds three public string constants that callers share as fixed channel names.
 */
namespace DRASANEX.GameTalkMessages
{
    public class NamedPipes
    {
        public const string kGameTalkTraffic = "GameTalkTraffic";
        public const string kGameTalkConnections = "GameTalkConnection";
        public const string kGameTalkMisc = "GameTalkMisc";
    }
}
