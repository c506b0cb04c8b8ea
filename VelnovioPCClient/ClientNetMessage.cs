/*
 * Holds one message for client code: its source id, class, type, data and the server time it was
 * sent. All are fixed at construction and read through get-only properties. It is built either
 * from explicit values or, inside the assembly, from a network Packet's fields.
 */
namespace Velnovio.PC.Client
{
    public class ClientNetMessage
    {
        public float TimeSent
        {
            get { return _timeSent; }
        }
        private float _timeSent=0f;

        public int SourceId { get { return _sourceId; } }
        private int _sourceId;

        public byte MessageClass { get { return _messageClass; } }
        private byte _messageClass;

        public short MessageType { get { return _messageType; } }
        private short _messageType;

        public object Data { get { return _data; } }
        private object _data;


        /// <summary>
        /// ClientNetwork uses this constructor for messages it builds itself, such as error and
        /// status notices that carry different data from the packet.
        /// </summary>
        public ClientNetMessage(int sourceId, byte messageClass, short messageType, object data, float sentTime)
        {
            _sourceId = sourceId;
            _messageClass = messageClass;
            _messageType = messageType;
            _data = data;
            _timeSent = sentTime;
        }

        internal ClientNetMessage(Velnovio.Network.Packet packet)
        {
            _sourceId = packet.SourceID;
            _messageClass = packet.MessageClass;
            _messageType = packet.MessageType;
            _data = packet.Payload;
            _timeSent = packet.SentTime;
        }
    }
}
