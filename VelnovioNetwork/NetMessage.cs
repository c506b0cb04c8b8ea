/*
 * Turns Lidgren's incoming messages into self-contained NetMessage objects and lets callers read
 * their bytes or text in order. Read pulls one message from a peer, maps its Lidgren type to a
 * NetMessageType and copies out its contents, then returns the original to the peer. Each
 * NetMessage keeps a read position, which ReadBytes advances and ReadString moves to the end.
 */
using System;
using System.Text;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// A message read from a connection; text messages hold their text as UTF-8.
    /// </summary>
    public class NetMessage : INetMessage
    {
        private NetMessageType _messageType;
        private INetConnection _senderConnection;
        private byte[] _data;
        /// <summary>
        /// Index of the next unread byte. It starts at 0 and only grows.
        /// </summary>
        private int _position = 0;

        public NetMessageType MessageType { get { return _messageType; } }

        public INetConnection SenderConnection { get { return _senderConnection; } }

        public int LengthBytes { get { return _data.Length; } }

        public NetMessage(NetMessageType messageType, INetConnection senderConnection, byte[] data)
        {
            _messageType = messageType;
            _senderConnection = senderConnection;
            // Null data becomes an empty array, so LengthBytes and the read methods need no null
            // checks.
            _data = data ?? new byte[0];
        }

        /// <summary>
        /// Stores the text as UTF-8 bytes, so ReadString returns it; null text gives an empty
        /// message.
        /// </summary>
        public NetMessage(NetMessageType messageType, INetConnection senderConnection, string text)
            : this(messageType, senderConnection, Encoding.UTF8.GetBytes(text ?? string.Empty))
        {
        }

        /// <summary>
        /// Reads the next message of a Lidgren peer as a NetMessage, null when none is waiting.
        /// </summary>
        public static INetMessage Read(NetPeer peer)
        {
            NetIncomingMessage incoming = peer.ReadMessage();
            if (incoming == null) return null;

            // The contents are copied out before Recycle, because the peer may reuse a recycled
            // message for later traffic.
            INetMessage message = FromIncoming(incoming);
            peer.Recycle(incoming);
            return message;
        }

        /// <summary>
        /// A connection that reached Connected or Disconnected gives Connect or Disconnect (with
        /// the reason as text), and data marks its connection as just heard from.
        /// </summary>
        private static INetMessage FromIncoming(NetIncomingMessage incoming)
        {
            // Messages not tied to a connection, such as debug text, carry a null sender.
            UdpNetConnection sender = incoming.SenderConnection == null ? null : UdpNetConnection.For(incoming.SenderConnection);

            switch (incoming.MessageType)
            {
                case NetIncomingMessageType.Data:
                    // Updates the connection's last-received time before the message is handed on.
                    sender.MarkReceived();
                    return new NetMessage(NetMessageType.Data, sender, incoming.ReadBytes(incoming.LengthBytes));
                case NetIncomingMessageType.ConnectionApproval:
                    return new NetMessage(NetMessageType.ConnectionApproval, sender, new byte[0]);
                case NetIncomingMessageType.StatusChanged:
                    // A Lidgren status message holds the new status as a byte, followed by a
                    // reason string.
                    NetConnectionStatus status = (NetConnectionStatus)incoming.ReadByte();
                    string reason = incoming.ReadString();
                    if (status == NetConnectionStatus.Connected)
                        return new NetMessage(NetMessageType.Connect, sender, reason);
                    if (status == NetConnectionStatus.Disconnected)
                        return new NetMessage(NetMessageType.Disconnect, sender, reason);
                    // Any other status, such as a connection still being set up, is passed on as
                    // StatusChanged along with its reason.
                    return new NetMessage(NetMessageType.StatusChanged, sender, reason);
                case NetIncomingMessageType.DebugMessage:
                    return new NetMessage(NetMessageType.Debug, sender, incoming.ReadString());
                case NetIncomingMessageType.VerboseDebugMessage:
                    return new NetMessage(NetMessageType.VerboseDebug, sender, incoming.ReadString());
                case NetIncomingMessageType.WarningMessage:
                    return new NetMessage(NetMessageType.Warning, sender, incoming.ReadString());
                // Error messages, and any type not named above, land here and are read as text.
                default:
                    return new NetMessage(NetMessageType.Error, sender, incoming.ReadString());
            }
        }

        public byte[] ReadBytes(int numberOfBytes)
        {
            byte[] bytes = new byte[numberOfBytes];
            // Asking for more bytes than remain makes Array.Copy throw before the position moves.
            // Example: with 10 bytes at position 6, ReadBytes(4) returns bytes 6 to 9 and leaves
            // the position at 10.
            Array.Copy(_data, _position, bytes, 0, numberOfBytes);
            _position += numberOfBytes;
            return bytes;
        }

        /// <summary>
        /// The rest of the message as text.
        /// </summary>
        public string ReadString()
        {
            // Decodes from the current position to the end, so a second call returns an empty
            // string.
            string text = Encoding.UTF8.GetString(_data, _position, _data.Length - _position);
            _position = _data.Length;
            return text;
        }

        public void Dispose()
        {
            // Drops the contents, after which LengthBytes is 0.
            _data = new byte[0];
        }
    }
}
