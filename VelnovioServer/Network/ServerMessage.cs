/*
 * Holds one message on the server. It is built either from an incoming Packet with the sender's
 * client info, or from a time, class and type for sending. GetAsPacket builds a new Packet with
 * the token, class, type, transport type, payload and application domain id. Source and target ids
 * and the encrypt and UDP flags are not set on that packet. CompareTo sorts messages by time, then
 * class, then type.
 */
using Lidgren.Network;
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    public class ServerMessage : System.IComparable<ServerMessage>
    {
        #region Fields

        private bool _encryptYn = false;
        private float _timeMessageSent = 0;
        private int _sourceId = 0;
        private int _targetId = 0;
        private short _messageType = 0;
        private byte _messageClass = 0;
        private object _payload = null;
        /// <summary>
        /// Outgoing messages are reliable and ordered unless TransportType is changed.
        /// </summary>
        private NetDeliveryMethod _transportType = NetDeliveryMethod.ReliableOrdered;
        private IClientInfo _clientInfo = null;
        private bool _useUdp = false;
        private bool _isSourceChannelUDP = false;

        #endregion Fields

        #region Properties

        public float TimeMessageSent { get { return _timeMessageSent; } }

        public int SourceId { get { return _sourceId; } set { _sourceId = value; } }

        public int TargetId { get { return _targetId; } set { _targetId = value; } }

        public short MessageType { get { return _messageType; } }

        public byte MessageClass { get { return _messageClass; } }

        public object Payload { get { return _payload; } set { _payload = value; } }

        public NetDeliveryMethod TransportType { get { return _transportType; } set { _transportType = value; } }

        public bool EncryptYn { get { return _encryptYn; } set { _encryptYn = value; } }

        public IClientInfo ClientInfo { get { return _clientInfo; } }

        public bool UseUdp { get { return _useUdp; } set { _useUdp = value; } }

        public bool IsSourceChannelUDP { get { return _isSourceChannelUDP; } }

        #endregion Properties

        public ServerMessage(Packet packet, IClientInfo clientInfo)
        {
            _timeMessageSent = packet.SentTime;
            _sourceId = packet.SourceID;
            _targetId = packet.TargetID;
            _messageType = packet.MessageType;
            _messageClass = packet.MessageClass;
            _payload = packet.Payload;
            _isSourceChannelUDP = packet.IsUDP;
            _clientInfo = clientInfo;
            // Side effect: the sender's client info takes on the packet's application domain id.
            clientInfo.ApplicationDomainId = packet.ApplicationDomainId;
        }

        public ServerMessage(float timeMessageSent, byte messageClass, short messageType)
        {
            _timeMessageSent = timeMessageSent;
            _messageClass = messageClass;
            _messageType = messageType;
        }

        public ServerMessage(float timeMessageSent, byte messageClass, short messageType, IClientInfo clientInfo)
        {
            _timeMessageSent = timeMessageSent;
            _messageClass = messageClass;
            _messageType = messageType;
            _clientInfo = clientInfo;
        }

        public Packet GetAsPacket(short applicationDomainId, string token)
        {
            // Stamped with the current network time when the packet is built, not with
            // TimeMessageSent.
            float timeStamp = (float)NetTime.Now;
            return new Packet(token, _messageClass, _messageType, timeStamp, _transportType)
            {
                ApplicationDomainId = applicationDomainId,
                Payload = _payload
            };
        }

        /// <summary>
        /// Ties on time fall back to class and then type. For example, two messages at time 1.5
        /// with classes 2 and 3 give -1 for the first. Messages equal in all three compare as 0
        /// whatever their payloads are.
        /// </summary>
        public int CompareTo(ServerMessage other)
        {
            if (_timeMessageSent < other.TimeMessageSent) return -1;
            else if (_timeMessageSent > other.TimeMessageSent) return 1;
            else if (_messageClass < other.MessageClass) return -1;
            else if (_messageClass > other.MessageClass) return 1;
            else if (_messageType < other.MessageType) return -1;
            else if (_messageType > other.MessageType) return 1;
            else return 0;
        }
    }
}
