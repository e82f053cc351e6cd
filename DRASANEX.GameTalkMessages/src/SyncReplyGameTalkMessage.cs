/*
 * Builds a reply to a synchronized message. The reply copies the incoming message's sender and
 * carries its four-byte synchro id in a SYNCRONIZED_MESSAGE_RESULT chunk. Reply then passes the
 * message to a caller-supplied send delegate and records whether sending succeeded.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace DRASANEX.GameTalkMessages
{
    public class SyncReplyGameTalkMessage : GameTalkMessage
    {
        public bool Replied
        {
            get { return mReplied; }
        }


        public delegate bool SendDelegate(string target, GameTalkMessage message);
        SendDelegate mSendDelegate = null;

        bool mReplied = false;

        public SyncReplyGameTalkMessage(GameTalkMessage gameTalkMessage, SendDelegate sendDelegate, string synchroReplyChannel)
            : base(synchroReplyChannel)
        {
            mSender = gameTalkMessage.Sender;
            mSendDelegate = sendDelegate;

            // And the sync id
            uint synchroId = 0;
            // Without a valid id, the assertion fires in debug builds and the reply is built with
            // no result chunk.
            if (!GetSynchroId(gameTalkMessage, ref synchroId))                
            {                
                Debug.Assert(false, "The synchronized message received does not contain a synchro id - something has gone wrong!");            
            }  
            else
            {                                
                AddChunkData(BitConverter.GetBytes(synchroId), GameTalkChunkType.SYNCRONIZED_MESSAGE_RESULT);            
            }        
        }

        public bool Reply()
        {
            // The reply is addressed to "@." followed by the original sender; Replied holds the
            // outcome of the latest send.
            mReplied = mSendDelegate("@." + mSender, this);
            return (mReplied);
        }

        public static bool GetSynchroId(GameTalkMessage gameTalkMessage, ref uint synchroId)
        {
            byte[] bytes = gameTalkMessage.GetChunkData(GameTalkChunkType.SYNCRONIZED_MESSAGE_RESULT);
            // The chunk must be exactly four bytes, so an 8-byte chunk returns false; BitConverter
            // decodes it in the machine's byte order.
            if ((bytes == null) || (bytes.Length != 4))
            {
                return (false);
            }
            synchroId = BitConverter.ToUInt32(bytes, 0);

            return (true);
        }



    }
}
