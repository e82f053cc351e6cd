using System;

namespace DRASANEX.GameTalk
{
    /// <summary>
    /// The process-wide GameTalk client.
    /// </summary>
    public class GameTalkManager : GameTalkInstance
    {
        #region Singleton

        public static GameTalkManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested {
            internal static readonly GameTalkManager instance = new GameTalkManager();
        }

        #endregion

        /// <summary>
        /// Buffers the messages for target with no count limit and without clearing the buffer.
        /// </summary>
        public bool StartBuffering(string target)
        {
            return StartBuffering(target, int.MaxValue, false);
        }
    }
}
