using System.Net;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// One TCP or UDP connection to a remote peer, as a channel sends over it.
    /// </summary>
    public interface INetConnection
    {
        IPEndPoint RemoteEndpoint { get; }
        /// <summary>
        /// Names the connection where it has no end point.
        /// </summary>
        string ConnectionID { get; }
        bool IsUdp { get; }
        /// <summary>
        /// DateTime ticks of the last data read from the connection, or of its opening before any.
        /// </summary>
        long LastReceivedTime { get; }
        void Approve();
        void SendBytes(byte[] data, NetDeliveryMethod deliveryMethod);
        void Disconnect(string reason);
    }
}
