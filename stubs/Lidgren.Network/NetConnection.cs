// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project. Every message goes out as one UDP datagram,
// with no acks or resends, whatever the delivery method: the project only runs it on loopback.

using System;
using System.Net;

namespace Lidgren.Network
{
    /// <summary>A connection between the local peer and one remote end point.</summary>
    public class NetConnection
    {
        private readonly NetPeer _peer;
        private readonly IPEndPoint _remoteEndPoint;
        private volatile NetConnectionStatus _status;
        private byte[] _lastAnswer;

        internal NetConnection(NetPeer peer, IPEndPoint remoteEndPoint, NetConnectionStatus status)
        {
            _peer = peer;
            _remoteEndPoint = remoteEndPoint;
            _status = status;
        }

        /// <summary>The remote end point.</summary>
        public IPEndPoint RemoteEndPoint => _remoteEndPoint;

        /// <summary>Current state of the connection.</summary>
        public NetConnectionStatus Status
        {
            get { return _status; }
            internal set { _status = value; }
        }

        /// <summary>The local peer owning this connection.</summary>
        public NetPeer Peer => _peer;

        /// <summary>Free for the application to attach its own data.</summary>
        public object Tag { get; set; }

        /// <summary>NetTime at which the connect request was first sent (outgoing connections).</summary>
        internal double ConnectStarted { get; set; }

        /// <summary>NetTime at which the connect request is sent again if still unanswered.</summary>
        internal double NextConnectSend { get; set; }

        /// <summary>Accepts a connection awaiting approval; it becomes Connected.</summary>
        public void Approve()
        {
            lock (_peer.SyncRoot)
            {
                if (_status != NetConnectionStatus.RespondedAwaitingApproval) return;
                _lastAnswer = NetPeer.BuildConnectResponse(true, string.Empty);
                _peer.SendRaw(_remoteEndPoint, _lastAnswer);
                _peer.ChangeStatus(this, NetConnectionStatus.Connected, "Connected");
            }
        }

        /// <summary>Refuses a connection awaiting approval; the remote side gets <paramref name="reason"/>.</summary>
        public void Deny(string reason)
        {
            lock (_peer.SyncRoot)
            {
                if (_status != NetConnectionStatus.RespondedAwaitingApproval) return;
                _peer.SendRaw(_remoteEndPoint, NetPeer.BuildConnectResponse(false, reason));
                _peer.ChangeStatus(this, NetConnectionStatus.Disconnected, reason);
            }
        }

        /// <summary>Closes the connection, telling the remote side <paramref name="byeMessage"/>.</summary>
        public void Disconnect(string byeMessage)
        {
            lock (_peer.SyncRoot)
            {
                if (_status == NetConnectionStatus.None || _status == NetConnectionStatus.Disconnected) return;
                _peer.SendRaw(_remoteEndPoint, NetPeer.BuildDisconnect(byeMessage));
                _peer.ChangeStatus(this, NetConnectionStatus.Disconnected, byeMessage);
            }
        }

        /// <summary>
        /// Sends the message as one datagram (delivery method and channel are ignored).
        /// Returns false when the connection is not Connected or the send failed.
        /// </summary>
        public bool SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            if (msg == null) throw new ArgumentNullException("msg");
            if (_status != NetConnectionStatus.Connected) return false;

            bool sent = _peer.SendRaw(_remoteEndPoint, NetPeer.BuildData(msg));
            if (sent) _peer.Statistics.CountSent();
            return sent;
        }

        /// <summary>Sends the last connect answer again, for a client that re-sent its request.</summary>
        internal void ResendLastAnswer()
        {
            if (_lastAnswer != null) _peer.SendRaw(_remoteEndPoint, _lastAnswer);
        }
    }
}
