using System;
using System.Collections.Generic;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    ////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Used for telling all registered listeners that "something" happened
    /// on the server and the specifics are passed as the parameter.
    /// </summary>
    public class MessageEventArgs : ServerEventArgs
    {
        /// <summary>
        /// Constructor for the derived class
        /// </summary>
        /// <param name="type">Describes the type of event sent.  All thiings that can
        /// happen on the data channel are ServerEventType.DataChannelData</param>
        /// <param name="fromTarget">The context for the to target, typically this is in
        /// the same format as the to target.  From Channel1.Listener1.Device1.Device2.Device3</param>
        /// <param name="toTarget"></param>
        /// <param name="message">The parameter of the event type.  So in the case where
        /// "something" just happened with a message the param will be a GameTalkMessage.</param>
        public MessageEventArgs(ServerEventType type, String fromTarget, String toTarget, GameTalkMessage message) : base(type)
        {
            _FromTarget = fromTarget;
            // A null from target leaves both the lowercase string and the split array null instead
            // of empty, so readers of FromTargetLowerArray must handle null.
            if (null != _FromTarget)
            {
                _FromTargetLowerCase = _FromTarget.ToLower();
                // Splitting on '.' gives one entry per hop, for example
                // "Channel1.Listener1.Device1" becomes three entries.
                _FromTargetLowerArray = _FromTargetLowerCase.Split(kSeparator);
            }
            else
            {
                _FromTargetLowerCase = null;
                _FromTargetLowerArray = null;
            }

            _ToTarget = toTarget;
            if (null != _ToTarget)
            {
                _ToTargetLowerCase = _ToTarget.ToLower();
                _ToTargetLowerArray = _ToTargetLowerCase.Split(kSeparator);
                // A leading "@" segment marks a target meant only for the named device, for
                // example "@.Device3".
                if (_ToTargetLowerArray[0] == GameTalkMessage.sSendOnlyToSpecificTargetString)
                {
                    // This case sends the message ONLY to the numbered device.
                    // ie Device3 would route the message and be the last to do so.
                    _ToTarget = toTarget.Substring(Math.Min(2, toTarget.Length));
                    _ToTargetLowerCase = _ToTarget.ToLower();
                    // The new array drops only the first segment, so "@.A.B" keeps "a" and "b";
                    // a bare "@" leaves it empty.
                    string[] tempStringArray = new string[_ToTargetLowerArray.Length - 1];
                    Array.Copy(_ToTargetLowerArray, 1, tempStringArray, 0, tempStringArray.Length);
                    _ToTargetLowerArray = tempStringArray;
                    // This flag is set only here; every other message keeps the false default.
                    mSendOnlyToSpecificTarget = true;
                }
            }
            else
            {
                _ToTargetLowerCase = null;
                // A null to target leaves the lowercase string and array null, so the "@" check
                // never runs on it.
                _ToTargetLowerArray = null;
            }

            _Message = message;
        }

        /// <summary>
        /// Helps to keep track of where a message is given to each time when recieving a broadcasted message.
        /// 
        /// Use this on the receiving side of the messages.  The list contains the IP Address and Port of
        /// the sockets that have recieved the message.
        /// </summary>
        /// <param name="ipAddressAndPort"></param>
        public void MessageHasBeenSent(string ipAddressAndPort, string targetName)
        {
            // Dictionary.Add throws ArgumentException if the same socket is recorded twice, so
            // callers must check HasMessageBeenSent first. The target name, by contrast, is added
            // only when it is missing.
            mSocketsThatGotMessage.Add(ipAddressAndPort, null);
            if (false == mTargetsThatGotMessage.ContainsKey(targetName))
            {
                // The dictionary is used as a set; its values are always null.
                mTargetsThatGotMessage.Add(targetName, null);
            }
        }

        /// <summary>
        /// Helps to keep track of where a message is given to each time when recieving a broadcasted message.
        /// </summary>
        /// <param name="ipAddressAndPort"></param>
        public bool HasMessageBeenSent(string ipAddressAndPort)
        {
            // Keys are compared exactly as given, with case-sensitive ordinal comparison, so the
            // same address written differently counts as a different socket.
            return mSocketsThatGotMessage.ContainsKey(ipAddressAndPort);
        }

        /// <summary>
        /// Used to keep track of whether the message has had to do with packets being multicasted (broadcasted) 
        /// to a target.  When delivering the message to a target system, a string is typically delivered saying
        /// that the messages was for everyone (a broadcast) or an exact name match, which can be an exclusion to
        /// the broadcast message.
        /// </summary>
        public bool SendOnlyToSpecificTarget
        {
            get { return mSendOnlyToSpecificTarget; }
        }


        /// <summary>
        /// Checks to see if this message has been sent to another target with an exact target name.  These messages are
        /// typically delivered to a specific target and not actually processed ("stops" at an intermediate router).
        /// </summary>
        public bool HasMessageBeenSentToName(string targetName)
        {
            // Target names are also compared case-sensitively, so the caller must pass the same
            // form that was given to MessageHasBeenSent.
            return mTargetsThatGotMessage.ContainsKey(targetName);
        }

        /// <summary>
        /// Used to keep track of an exact target match for the current message.  For example
        /// Device2 sends a message to Device3 wih the following data Target Message = Device3.
        /// The message is sent and accepted by Device3 because it matched.  Now if Device3 does
        /// not also respond to a broadcast itself, it can set this value to true.  Then when the
        /// CompositeTarget gets the message from Device3, it checks the value of SentToTargetWithExactMatchingName
        /// and can just send the message up the chain without the broadcast checking.
        /// </summary>
        public bool FoundTargetWithExactMatchingName
        {
            get { return mFoundTargetWithExactMatchingName; }
            set { mFoundTargetWithExactMatchingName = value; }
        }

        /// <summary>
        /// Used to keep track of an exact target match for the current message.  For example
        /// Device2 sends a message to Device3 wih the following data Target Message = Device3.
        /// The message is sent and accepted by Device3 because it matched.  Now if Device3 does
        /// not also respond to a broadcast itself, it can set this value to true.  Then when the
        /// CompositeTarget gets the message from Device3, it checks the value of SentToTargetWithExactMatchingName
        /// and can just send the message up the chain without the broadcast checking.
        /// </summary>
        public bool SentToTargetWithExactMatchingName
        {
            get { return mSentToTargetWithExactMatchingName; }
            set { mSentToTargetWithExactMatchingName = value; }
        }

        /// <summary>
        /// Holds the name of the origination point for the message.  It should be in the same format as the "To" target name
        /// </summary>
        public String FromTarget
        {
            get { return _FromTarget; }
        }

        /// <summary>
        /// Holds the name of the origination point for the message.  It should be in the same format as the "To" target name
        /// </summary>
        public String FromTargetLowerCase
        {
            get { return _FromTargetLowerCase; }
        }

        /// <summary>
        /// Holds the name of the origination point for the message.  It should be in the same format as the "To" target name
        /// </summary>
        public String[] FromTargetLowerArray
        {
            get { return _FromTargetLowerArray; }
        }

        /// <summary>
        /// Holds the name of the destination point for the message
        /// </summary>
        public String ToTarget
        {
            get { return _ToTarget; }
        }

        /// <summary>
        /// Holds the lowercase name of the destination point for the message
        /// </summary>
        public String ToTargetLowerCase
        {
            get { return _ToTargetLowerCase; }
        }

        /// <summary>
        /// Holds the name of the destination point for the message
        /// </summary>
        public String[] ToTargetLowerArray
        {
            get { return _ToTargetLowerArray; }
        }

        /// <summary>
        /// Gets the message itself.  This is typically an instance of a GameTalkMessages.BasicMessage,
        /// but can also be its derived classes as well.
        /// </summary>
        public GameTalkMessage Message
        {
            get { return _Message; }
        }

        /// <summary>
        /// Shared by all instances; it is used only to split target names into per-hop segments.
        /// </summary>
        private static readonly char[] kSeparator = {'.'};

        private String _FromTarget = String.Empty;
        private String _FromTargetLowerCase = String.Empty;
        private String[] _FromTargetLowerArray = {};
        private String _ToTarget = String.Empty;
        private String _ToTargetLowerCase = String.Empty;
        private String[] _ToTargetLowerArray = {};
        private GameTalkMessage _Message = null;
        private bool mSendOnlyToSpecificTarget = false;
        /// <summary>
        /// These two dictionaries are per event and hold no lock, so concurrent senders of one
        /// event race on them.
        /// </summary>
        private Dictionary<string, string> mSocketsThatGotMessage = new Dictionary<string, string>();
        private Dictionary<string, string> mTargetsThatGotMessage = new Dictionary<string, string>();
        
        private bool mFoundTargetWithExactMatchingName = false;
        private bool mSentToTargetWithExactMatchingName = false;
    }
}
