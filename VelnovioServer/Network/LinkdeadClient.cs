/*
 * Tracks a client that has stopped answering: when that began, which client it is, and whether a
 * keep-alive was sent. SendKeepAliveMessage queues a reliable, unordered system keep-alive packet
 * on the client's TCP and UDP channels, skipping either one if it is null.
 */
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    public class LinkdeadClient
    {
        #region Fields

        private bool _keepAliveMessageSent = false;
        private long _linkdeadStart = 0;
        private Client _client = null;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Set by callers only; this class never changes the flag.
        /// </summary>
        public bool KeepAliveMessageSent { get { return _keepAliveMessageSent; } set { _keepAliveMessageSent = value; } }

        public long LinkdeadStart { get { return _linkdeadStart; } }

        public Client Client { get { return _client; } }

        #endregion Properties

        public LinkdeadClient(long linkdeadStart, Client client)
        {
            _linkdeadStart = linkdeadStart;
            _client = client;
        }

        public void SendKeepAliveMessage()
        {
            SendKeepAliveToChannel(_client.TcpChannel);
            SendKeepAliveToChannel(_client.UdpChannel);
        }

        private void SendKeepAliveToChannel(INetChannel channel)
        {
            if (channel == null) return;

            Packet p = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpKeepAlive, Lidgren.Network.NetDeliveryMethod.ReliableUnordered, true);
            channel.AddPacket(p);
        }
    }
}
