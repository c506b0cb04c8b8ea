/*
 * Wraps a Lidgren NetConnection as an INetConnection and records when data last arrived, as
 * DateTime ticks. For stores the wrapper in the connection's Tag, so every lookup of the same
 * connection returns the same object and the same timestamp.
 */
using System;
using System.Net;
using System.Threading;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// A Lidgren connection seen as an INetConnection. One wrapper is kept per connection, in its
    /// Tag, so the time of the last data read stays with it.
    /// </summary>
    public class UdpNetConnection : INetConnection
    {
        private NetConnection _connection;
        private long _lastReceivedTime = 0;

        public IPEndPoint RemoteEndpoint { get { return _connection.RemoteEndPoint; } }

        public string ConnectionID { get { return _connection.RemoteEndPoint.ToString(); } }

        public bool IsUdp { get { return true; } }

        public long LastReceivedTime { get { return Interlocked.Read(ref _lastReceivedTime); } }

        private UdpNetConnection(NetConnection connection)
        {
            _connection = connection;
            _lastReceivedTime = DateTime.Now.Ticks;
        }

        public static UdpNetConnection For(NetConnection connection)
        {
            // Locking the connection makes the check and the store one step, so two threads cannot
            // each create a wrapper for it.
            lock (connection)
            {
                if (connection.Tag == null) connection.Tag = new UdpNetConnection(connection);
                return (UdpNetConnection)connection.Tag;
            }
        }

        internal void MarkReceived()
        {
            // Interlocked keeps the 64-bit tick count whole when LastReceivedTime reads it on
            // another thread.
            Interlocked.Exchange(ref _lastReceivedTime, DateTime.Now.Ticks);
        }

        public void Approve()
        {
            _connection.Approve();
        }

        public void SendBytes(byte[] data, NetDeliveryMethod deliveryMethod)
        {
            // Copies the bytes into a new Lidgren message and sends it on sequence channel 0 with
            // the given delivery method.
            NetOutgoingMessage message = _connection.Peer.CreateMessage();
            message.Write(data);
            _connection.SendMessage(message, deliveryMethod, 0);
        }

        public void Disconnect(string reason)
        {
            _connection.Disconnect(reason);
        }
    }
}
