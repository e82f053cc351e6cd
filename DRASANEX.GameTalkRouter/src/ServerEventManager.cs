using System;
using System.Threading;

namespace DRASANEX.GameTalkRouter
{
    ////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Manages the registration and message sending to all "listeners/receivers" 
    /// of the GameTalk server.
    /// </summary>
    public sealed class ServerEventManager
    {
        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor has to be private so no one can construct a version of
        /// this class.  Sending a message is done in a static way so no one
        /// needs access to this class anyway.
        /// </summary>
        private ServerEventManager() {}


        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Adds a new listener for GameTalk server events.
        /// </summary>
        /// <param name="eventHandler"></param>
        public static void Register(ServerEventHandler eventHandler)
        {
            // This goes through the custom add accessor, so registering from several threads at
            // once never loses a handler.
            Receivers += eventHandler;
        }


        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Removes a listener for GameTalk server events.
        /// </summary>
        /// <param name="eventHandler"></param>
        public static void Unregister(ServerEventHandler eventHandler)
        {
            Receivers -= eventHandler;
        }


        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Adds a new listener for GameTalk server logging events.
        /// </summary>
        /// <param name="eventHandler"></param>
        public static void LoggerRegister(LoggingEventHandler eventHandler)
        {
            LoggingReceivers += eventHandler;
        }


        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Removes a listener for GameTalk server logging events.
        /// </summary>
        /// <param name="eventHandler"></param>
        public static void LoggerUnregister(LoggingEventHandler eventHandler)
        {
            LoggingReceivers -= eventHandler;
        }


        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Sends a message to all listeners that something has just happened
        /// on the GameTalk server.
        /// </summary>
        /// <param name="sender">The sender of the event (usually "this" by the object that knows about the event).</param>
        /// <param name="e"></param>
        public static void Send(Object sender, ServerEventArgs e)
        {
            try
            {
                // With no receivers mReceivers is null; the NullReferenceException this throws,
                // and any exception from a handler, are both swallowed. DynamicInvoke stops at the
                // first handler that throws, so the handlers after it are not called.
                mReceivers.DynamicInvoke(sender, e);  // send the event to all receivers
            }
            catch{}
        }



        ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Sends a message to all listeners that something has just happened
        /// on the GameTalk server log.
        /// </summary>
        /// <param name="sender">The sender of the event (usually "this" by the object that knows about the event).</param>
        /// <param name="e"></param>
        public static void LoggingSend(Object sender, LoggingEventArgs e)
        {
            try
            {
                // Same behaviour as Send: with no listeners nothing happens, and an exception from
                // one handler skips all the handlers after it, with no error shown.
                mLoggingReceivers.DynamicInvoke(sender, e);  // send the event to all receivers
            }
            catch{}
        }

        /// <summary>
        /// A private event with lock-free accessors. The compare-and-swap retries until no other
        /// thread has replaced the delegate between the read and the write, so concurrent Register
        /// or Unregister calls keep every change.
        /// </summary>
        private static event ServerEventHandler Receivers
        {
            add
            {
                ServerEventHandler receivers, currentReceivers;

                do
                {
                    currentReceivers = mReceivers;
                    receivers = (ServerEventHandler) Delegate.Combine(currentReceivers, value);
                } while (Interlocked.CompareExchange(ref mReceivers, receivers, currentReceivers) != 
                    currentReceivers);
            }
            remove
            {
                ServerEventHandler receivers, currentReceivers;
                        
                do
                {
                    currentReceivers = mReceivers;
                    // Delegate.Remove takes off the last matching handler only and returns null
                    // once the list is empty, which is why Send has to cope with a null delegate.
                    receivers = (ServerEventHandler) Delegate.Remove(currentReceivers, value);
                } while (Interlocked.CompareExchange(ref mReceivers, receivers, currentReceivers) != 
                    currentReceivers);
            } 
        }
        private static ServerEventHandler mReceivers;

        /// <summary>
        /// Works the same way as Receivers, but for logging listeners.
        /// </summary>
        private static event LoggingEventHandler LoggingReceivers
        {
            add
            {
                LoggingEventHandler receivers, currentReceivers;

                do
                {
                    currentReceivers = mLoggingReceivers;
                    receivers = (LoggingEventHandler) Delegate.Combine(currentReceivers, value);
                } while (Interlocked.CompareExchange(ref mLoggingReceivers, receivers, currentReceivers) !=
                    currentReceivers);
            }
            remove
            {
                LoggingEventHandler receivers, currentReceivers;
                        
                do
                {
                    currentReceivers = mLoggingReceivers;
                    receivers = (LoggingEventHandler) Delegate.Remove(currentReceivers, value);
                } while (Interlocked.CompareExchange(ref mLoggingReceivers, receivers, currentReceivers) !=
                    currentReceivers);
            }
        }
        private static LoggingEventHandler mLoggingReceivers;
    }
}
