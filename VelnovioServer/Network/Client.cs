/*
 * Tracks one session's two network channels, one UDP and one TCP, either of which may still be
 * null. The constructor fills the slot matching the first channel's kind, and AssignChannel later
 * fills or replaces a slot, copying the session id, token, name and application domain onto the
 * incoming channel so both slots agree. The per-kind accessors take an isUdp flag and use the
 * matching channel, so the caller must know that channel is held.
 */
using System.Net.Sockets;
using Lidgren.Network;
using Velnovio.Network;
using System.Net;

namespace Velnovio.Server.Network
{
	public class Client : IClientInfo
    {
        public int AccountId { get { return _accountId; } set { _accountId = value; } }
        public INetChannel UdpChannel { get { return _udpChannel; } }
        public INetChannel TcpChannel { get { return _tcpChannel; } }
        /// <summary>
        /// Falls back to the UDP channel when no TCP channel is held; the constructor always fills
        /// one of the two.
        /// </summary>
        public string UserName { get { return _tcpChannel == null ? _udpChannel.ChannelName : _tcpChannel.ChannelName; } }
        public int SessionId { get { return _sessionId; } }
        public bool IsLinkDead { get { return _isLinkDead; } set { _isLinkDead = value; } }

        private int _accountId = 0;
        private INetChannel _udpChannel = null;
        private INetChannel _tcpChannel = null;
        private int _sessionId = 0;
        private bool _isLinkDead = false;
        /// <summary>
        /// Kept here as well as on the channels so AssignChannel can stamp later channels with the
        /// current value.
        /// </summary>
        private short _applicationDomainId = 0;


        public Client(INetChannel channel, int sessionId)
        {            
            if (channel.IsUDPChannel)
                _udpChannel = channel;
            else
                _tcpChannel = channel;

            _sessionId = sessionId;
            
        }

        public void AssignChannel(INetChannel channel)
        {
            INetChannel assignedChannel = channel.IsUDPChannel ? _udpChannel : _tcpChannel;
            // Never null: the client always holds at least one channel, so when the other kind is
            // missing, the held channel of the same kind must exist.
            INetChannel otherChannel = (channel.IsUDPChannel ? _tcpChannel : _udpChannel) ?? assignedChannel;

            // Gives the incoming channel this client's session id so both channels report the same
            // session.
            channel.AssignSessionId(_sessionId);
            // Token and name are taken from the other channel, or from the held one of the same
            // kind when there is no other, not from the client.
            channel.Token = otherChannel.Token;
            channel.ChannelName = otherChannel.ChannelName;
            channel.ApplicationDomainId = _applicationDomainId;

            if (channel.IsUDPChannel)
                _udpChannel = channel;
            else
                _tcpChannel = channel;
        }

        /// <summary>
        /// Disconnects each held channel with the same reason; the channel fields and IsLinkDead
        /// are left as they were.
        /// </summary>
        public void Disconnect(string reason)
        {
            if (_udpChannel != null) _udpChannel.Disconnect(reason);
            if (_tcpChannel != null) _tcpChannel.Disconnect(reason);
        }


        public short ApplicationDomainId 
        {
            get { return _applicationDomainId; }
            set
            {
                // Stored first so channels assigned later pick up the new value, then pushed to
                // each channel already held.
                _applicationDomainId = value;
                if (_tcpChannel != null) _tcpChannel.ApplicationDomainId = value;
                if (_udpChannel != null) _udpChannel.ApplicationDomainId = value;
            }

        }


        /// <summary>
        /// Throws if the chosen kind of channel isn't held; the other per-kind methods below follow
        /// the same rule.
        /// </summary>
        public void SetUserName(string userName, bool isUdp)
        {
            if(isUdp)
                _udpChannel.ChannelName = userName;
            else
                _tcpChannel.ChannelName = userName;
        }

        public string GetToken(bool isUdp)
        {
            if(isUdp)
                return _udpChannel.Token;
            else
                return _tcpChannel.Token;
        }

        public void SetToken(string token, bool isUdp)
        {
            if (isUdp)
                _udpChannel.Token = token;
            else
                _tcpChannel.Token = token;
        }

        public IPEndPoint GetEndPoint(bool isUdp)
        {
            if (isUdp)
                return _udpChannel.EndPoint;
            else
                return _tcpChannel.EndPoint;
        }

        public Velnovio.Network.ChannelState GetState(bool isUdp)
        {
            if (isUdp)
                return _udpChannel.State;
            else
                return _tcpChannel.State;
        }

        public void SetState(Velnovio.Network.ChannelState state, bool isUdp)
        {
            if (isUdp)
                _udpChannel.State = state;
            else
                _tcpChannel.State = state;
        }
    }
}
