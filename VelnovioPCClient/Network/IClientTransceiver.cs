using Velnovio.Network;

namespace Velnovio.Client.Network
{
    /// <summary>
    /// The client's connections to a server: a TCP channel, and a UDP channel once the server asks
    /// for it. A failed start returns false and leaves the reason in ErrMessage.
    /// </summary>
    public interface IClientTransceiver
    {
        INetChannel TcpChannel { get; }
        INetChannel UdpChannel { get; }
        string AppName { get; set; }
        string ErrMessage { get; }
        /// <summary>
        /// Connects and asks for a token; true once the token and session id have come back.
        /// timeout is in seconds, 0 for the default.
        /// </summary>
        bool StartTcp(string host, int port, int timeout);
        /// <summary>
        /// Joins a UDP connection to the logged-in TCP session through the server's challenge.
        /// </summary>
        bool StartUdp(string host, int port, int timeout);
        void Login(string userName, string password, bool useUdp);
        void SwitchServer(string host, int port, short applicationDomainId, string token, bool login, bool useUdp);
        /// <summary>
        /// Sends what the channels queued and reads what arrived.
        /// </summary>
        void Update();
        /// <summary>
        /// The next packet for the game, or null when none is waiting.
        /// </summary>
        Packet ReadPacket();
        void Stop();
    }
}
