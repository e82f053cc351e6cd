using System;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// Structure passed to a ServerEventHandler.
    /// </summary>
    public class ServerEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor for ServerEventArgs
        /// </summary>
        /// <param name="type">The type of update to send</param>
        /// <param name="param">Associated parameter to pass with the update.</param>
        public ServerEventArgs(ServerEventType type, object param)
        {
            // Param may be null; it depends on the event type.
            _Type = type;
            _Param = param;
        }

        /// <summary>
        /// Constructor for ServerEventArgs
        /// </summary>
        /// <param name="type">The type of update to send</param>
        public ServerEventArgs(ServerEventType type)
        {
            _Type = type;
            _Param = null;
        }

        /// <summary>
        /// Type of update to send.
        /// </summary>
        public ServerEventType Type
        {
            get { return _Type; }
        }

        /// <summary>
        /// Parameter to pass to with the update.
        /// </summary>
        public object Param
        {
            get { return _Param; }
        }

        protected ServerEventType _Type;
        private object _Param;
    }
}
