/*
 * Sort and lookup key for server messages made of a timestamp and a message id. CompareTo orders
 * keys by timestamp first and breaks ties by message id. Equals and GetHashCode both use the same
 * two fields, so keys that compare as 0 are also equal and hash alike.
 */
using System;

namespace Velnovio.Server.Network
{
    public class ServerMessageKey : IComparable<ServerMessageKey>
    {
        private float _timeStamp;
        private int _messageId;

        public float TimeStamp
        {
            get
            {
                return _timeStamp;
            }

            set
            {
                _timeStamp = value;
            }
        }

        public int MessageId
        {
            get
            {
                return _messageId;
            }

            set
            {
                _messageId = value;
            }
        }

        public ServerMessageKey(int messageId, float timeStamp)
        {
            _timeStamp = timeStamp;
            _messageId = messageId;
        }

        public override bool Equals(object obj)
        {
            if (obj is ServerMessageKey)
            {
                ServerMessageKey msgKey = (ServerMessageKey)obj;

                // Timestamps are compared exactly as floats, so 1.0f and 1.0000001f count as
                // different keys.
                if (TimeStamp == msgKey.TimeStamp && MessageId == msgKey.MessageId)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        
        public override int GetHashCode()
        {
 	         // Hash is ((13 * 7) + timestamp hash) * 7 + id hash; the arithmetic wraps on overflow
 	         // in the default unchecked context.
 	         int hash = 13;
             hash = (hash * 7) + _timeStamp.GetHashCode();
             hash = (hash * 7) + _messageId.GetHashCode();

             return hash;
        }

        /// <summary>
        /// Example: (id 5, 1.0f) against (id 3, 2.0f) gives -1 because 1.0 &lt; 2.0; with both
        /// timestamps at 1.0f it gives 1 because 5 &gt; 3.
        /// </summary>
        public int CompareTo(ServerMessageKey other)
        {
            if (TimeStamp == other.TimeStamp)
            {
                if (MessageId < other.MessageId)
                    return -1;
                else if (MessageId > other.MessageId)
                    return 1;
                else
                    return 0;
            }
            else
            {
                if (TimeStamp < other.TimeStamp)
                    return -1;
                else
                    return 1;
            }
        }
    }
}
