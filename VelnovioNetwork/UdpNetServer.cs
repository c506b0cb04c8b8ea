/*
 * Runs a Lidgren NetServer and reports its status, statistics and message queue. Before Connect no
 * server exists, so the properties report not running, null statistics and an empty queue, and
 * ReadMessage returns null.
 */
using System.Net;
using Lidgren.Network;

namespace Velnovio.Network
{
    public class UdpNetServer : IUdpNetServer
    {
        private NetServer _server = null;

        public NetPeerStatus Status { get { return _server == null ? NetPeerStatus.NotRunning : _server.Status; } }

        public bool IsConnected { get { return Status == NetPeerStatus.Running; } }

        public NetPeerStatistics Statistics { get { return _server == null ? null : _server.Statistics; } }

        public int MessageQueueCount { get { return _server == null ? 0 : _server.UnreadMessagesCount; } }

        public void Connect(string appIdentifier, string ip, int port, int maxConnections)
        {
            NetPeerConfiguration config = new NetPeerConfiguration(appIdentifier);
            config.LocalAddress = IPAddress.Parse(ip);
            config.Port = port;
            config.MaximumConnections = maxConnections;
            // With approval enabled, Lidgren holds each incoming connection until Approve or Deny
            // is called on it.
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);

            _server = new NetServer(config);
            _server.Start();
        }

        public void Shutdown(string reason)
        {
            _server.Shutdown(reason);
        }

        public INetMessage ReadMessage()
        {
            return _server == null ? null : NetMessage.Read(_server);
        }
    }
}
