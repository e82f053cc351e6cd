/*
 * Tree node in which string keys lead to child nodes and each node keeps its own listener list.
 */
using System.Collections.Generic;

namespace DRASANEX.GameTalkRouter
{
    internal class ChannelIndexedListeners
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparison.
        /// </summary>
        public Dictionary<string, ChannelIndexedListeners> mChildContainer = new Dictionary<string, ChannelIndexedListeners>();

        public List<Listener> mListeners = new List<Listener>();
    }
}
