/*
 * Queues outgoing packets and writes them to one INetConnection, stamping each new packet with the
 * channel's session id, domain and time. AddPacket may be called from any thread, while Send
 * drains the queue under a lock and keeps a running mean of how long non-empty sends take.
 * Disconnect flushes the queue first, then sends a SessionDisconnected packet straight to the
 * connection and closes it. UpdateServerTime and GetServerTime together track the other side's
 * clock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Lidgren.Network;
using Velnovio.Logging;

namespace Velnovio.Network
{
    /// <summary>
    /// The channel over one TCP or UDP connection, on the server and on the client alike.
    /// </summary>
    public class NetChannel : INetChannel
    {
        #region Fields

        private INetConnection _connection;
        private ILogger _logger;
        /// <summary>
        /// A new channel starts Connected; after construction only the State setter changes it.
        /// </summary>
        private ChannelState _state = ChannelState.Connected;
        private int _sessionId = 0;
        private string _token = string.Empty;
        private string _channelName = string.Empty;
        private short _applicationDomainId = 0;
        /// <summary>
        /// Concurrent, so producers can enqueue while Send dequeues without taking _sendSync.
        /// </summary>
        private ConcurrentQueue<Packet> _outgoingPackets = new ConcurrentQueue<Packet>();
        private double _serverTimeOffset = 0;
        private double _averageProcessingTime = 0;
        private long _sendCount = 0;
        /// <summary>
        /// Guards Send's drain and statistics, and also the one-time check in Disconnect.
        /// </summary>
        private object _sendSync = new object();
        private bool _disconnected = false;

        #endregion

        public event PropertyChangedDelegate PropertyChanged;

        #region Properties

        public ChannelState State { get { return _state; } set { _state = value; } }

        public int SessionId { get { return _sessionId; } }

        public string Token { get { return _token; } set { _token = value; } }

        public string ChannelName
        {
            get { return _channelName; }
            // The event fires on every set, even when the value is unchanged. It fires after the
            // field is stored, so handlers that read ChannelName see the new name.
            set
            {
                _channelName = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedArgs("ChannelName", value));
            }
        }

        /// <summary>
        /// These forward to the connection rather than being stored here.
        /// </summary>
        public string ChannelID { get { return _connection.ConnectionID; } }

        public IPEndPoint EndPoint { get { return _connection.RemoteEndpoint; } }

        public bool IsUDPChannel { get { return _connection.IsUdp; } }

        public short ApplicationDomainId { get { return _applicationDomainId; } set { _applicationDomainId = value; } }

        public long LastReceivedTime { get { return _connection.LastReceivedTime; } }

        public double AverageProcessingTime { get { return _averageProcessingTime; } }

        #endregion

        public NetChannel(INetConnection connection, ILogger logger)
        {
            _connection = connection;
            _logger = logger;
        }

        public void AssignSessionId(int sessionId)
        {
            _sessionId = sessionId;
        }

        public Packet CreatePacket(byte messageClass, short messageType, NetDeliveryMethod deliveryMethod, bool requiresLogin)
        {
            // SentTime is this side's NetTime.Now cast to float. The token is copied in when the
            // packet is made, so a later change to Token does not reach packets already created.
            return new Packet(_token, messageClass, messageType, (float)NetTime.Now, deliveryMethod)
            {
                SourceID = _sessionId,
                TargetID = _sessionId,
                ApplicationDomainId = _applicationDomainId,
                RequiresLogin = requiresLogin
            };
        }

        public void AddPacket(Packet packet)
        {
            _outgoingPackets.Enqueue(packet);
        }

        public void Send()
        {
            lock (_sendSync)
            {
                Stopwatch watch = Stopwatch.StartNew();
                int sent = 0;
                Packet packet;

                while (_outgoingPackets.TryDequeue(out packet))
                {
                    _connection.SendBytes(packet.GetBytes(), packet.DeliveryMethod);
                    sent++;
                }

                // Empty drains are not counted, so the mean covers only calls that wrote
                // something. Running mean example: sends of 4 ms and then 2 ms give 4, then 4 + (2
                // - 4) / 2 = 3.
                if (sent > 0)
                {
                    _sendCount++;
                    _averageProcessingTime += (watch.Elapsed.TotalMilliseconds - _averageProcessingTime) / _sendCount;
                }
            }
        }

        public void Disconnect(string reason)
        {
            lock (_sendSync)
            {
                // Only the first call gets past this check; later calls return without sending
                // anything.
                if (_disconnected) return;
                _disconnected = true;
            }

            // Flushes the queue first so already-queued packets go out ahead of the disconnect
            // notice.
            Send();
            Packet packet = CreatePacket((byte)PacketClass.ClassSystem, (short)MessageTypes32.SessionDisconnected, NetDeliveryMethod.ReliableOrdered, false);
            packet.Payload = reason;
            // The notice is written directly instead of through the queue. The connection is then
            // closed with the same reason.
            _connection.SendBytes(packet.GetBytes(), packet.DeliveryMethod);
            _connection.Disconnect(reason);
            _logger.Debug("Channel of session " + _sessionId + " disconnected: " + reason);
        }

        /// <summary>
        /// Keeps the difference between the sender's clock in a received packet and this side's.
        /// </summary>
        public void UpdateServerTime(Packet packet)
        {
            // Example: a packet stamped 100.0 that arrives at local time 40.0 gives an offset of
            // 60, so GetServerTime at local time 45.0 returns 105.0.
            _serverTimeOffset = packet.SentTime - NetTime.Now;
        }

        public float GetServerTime()
        {
            return (float)(NetTime.Now + _serverTimeOffset);
        }
    }
}
