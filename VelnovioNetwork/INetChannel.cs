using System.Net;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// One side's view of a connection: its login state, session, token and name, and a queue of
    /// packets that Send writes to the connection.
    /// </summary>
    public interface INetChannel
    {
        ChannelState State { get; set; }
        int SessionId { get; }
        void AssignSessionId(int sessionId);
        string Token { get; set; }
        /// <summary>
        /// Setting it raises PropertyChanged with "ChannelName".
        /// </summary>
        string ChannelName { get; set; }
        string ChannelID { get; }
        IPEndPoint EndPoint { get; }
        bool IsUDPChannel { get; }
        short ApplicationDomainId { get; set; }
        /// <summary>
        /// DateTime ticks of the last data read from the connection.
        /// </summary>
        long LastReceivedTime { get; }
        /// <summary>
        /// Mean milliseconds that a Send with packets to write took.
        /// </summary>
        double AverageProcessingTime { get; }
        /// <summary>
        /// A packet carrying this channel's token, session id (as SourceID and TargetID),
        /// application domain id and the current time.
        /// </summary>
        Packet CreatePacket(byte messageClass, short messageType, NetDeliveryMethod deliveryMethod, bool requiresLogin);
        void AddPacket(Packet packet);
        void Send();
        /// <summary>
        /// Writes what is queued, tells the other side SessionDisconnected with the reason, then
        /// closes the connection.
        /// </summary>
        void Disconnect(string reason);
        float GetServerTime();
        event PropertyChangedDelegate PropertyChanged;
    }
}
