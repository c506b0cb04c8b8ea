using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// A Lidgren NetServer with connection approval: a ConnectionApproval message per new client,
    /// then its Data messages.
    /// </summary>
    public interface IUdpNetServer
    {
        /// <summary>
        /// Starts the server; only clients with the same application identifier connect.
        /// </summary>
        void Connect(string appIdentifier, string ip, int port, int maxConnections);
        void Shutdown(string reason);
        NetPeerStatus Status { get; }
        bool IsConnected { get; }
        NetPeerStatistics Statistics { get; }
        int MessageQueueCount { get; }
        /// <summary>
        /// Non-blocking; null when no message is waiting.
        /// </summary>
        INetMessage ReadMessage();
    }
}
