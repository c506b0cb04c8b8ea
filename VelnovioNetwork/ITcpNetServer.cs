using Lidgren.Network;
using Velnovio.Logging;

namespace Velnovio.Network
{
    /// <summary>
    /// Listens for TCP clients: a Connect message per accepted socket, a Data message per packet
    /// and a Disconnect message when a socket closes.
    /// </summary>
    public interface ITcpNetServer
    {
        /// <summary>
        /// Starts listening on ip and port; timeout is the send timeout in seconds.
        /// </summary>
        void Connect(string ip, int port, int timeout, ILogger logger);
        void Disconnect();
        bool IsConnected { get; }
        NetPeerStatus NetStatus { get; }
        long PacketsReceived { get; }
        int MessageQueueCount { get; }
        /// <summary>
        /// Non-blocking; null when no message is waiting.
        /// </summary>
        INetMessage ReadMessage();
    }
}
