using System;

namespace DRASANEX.GameTalkRouter
{
    ////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Used for telling all registered listeners that "something" happened
    /// on the server and the specifics are passed as the parameter.
    /// </summary>
    public class LoggingEventArgs : System.EventArgs
    {
        /// <summary>
        /// Constructor for the derived class
        /// </summary>
        /// <param name="type">Describes the type of event sent.  All thiings that can
        /// happen on the data channel are ServerEventType.DataChannelData</param>
        /// <param name="param">The argument of the event type.  So in the case where
        /// "something" just happened with a data packet the param will be a 
        /// DataChannelPacket.</param>
        public LoggingEventArgs(LoggingEventType type, Object param)
        {
            _Type = type;
            _Param = param;
        }

        /// <summary>
        /// Constructor for the derived class
        /// </summary>
        /// <param name="type"></param>
        public LoggingEventArgs(LoggingEventType type)
        {
            _Type = type;
            // Param stays null for events built with this constructor, so listeners must check
            // Param before casting it.
            _Param = null;
        }

        /// <summary>
        /// Getter for the Event Type which describes what happened on the server
        /// </summary>
        public LoggingEventType Type
        {
            get { return _Type; }
        }

        /// <summary>
        /// Getter for the Parameter of the event.  This depends on the type of the event.
        /// </summary>
        public Object Param
        {
            get { return _Param; }
        }

        /// <summary>
        /// Type is set only in the constructors; it is protected so derived classes can read it,
        /// while Param stays private and reachable only through its getter.
        /// </summary>
        protected LoggingEventType _Type;
        private   object           _Param;
    }
}
