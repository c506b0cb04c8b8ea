// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System;
using System.IO;
using System.Net;
using System.Text;

namespace Lidgren.Network
{
    /// <summary>A message taken from a peer's incoming queue with <see cref="NetPeer.ReadMessage"/>.</summary>
    public class NetIncomingMessage
    {
        private readonly NetIncomingMessageType _messageType;
        private readonly NetConnection _senderConnection;
        private readonly IPEndPoint _senderEndPoint;
        private readonly byte[] _data;
        private readonly BinaryReader _reader;

        internal NetIncomingMessage(NetIncomingMessageType messageType, NetConnection senderConnection, IPEndPoint senderEndPoint, byte[] data)
        {
            _messageType = messageType;
            _senderConnection = senderConnection;
            _senderEndPoint = senderEndPoint;
            _data = data ?? new byte[0];
            _reader = new BinaryReader(new MemoryStream(_data, false), Encoding.UTF8);
        }

        /// <summary>What this message carries.</summary>
        public NetIncomingMessageType MessageType => _messageType;

        /// <summary>The connection the message relates to, or null.</summary>
        public NetConnection SenderConnection => _senderConnection;

        /// <summary>The remote end point the message relates to, or null.</summary>
        public IPEndPoint SenderEndPoint => _senderEndPoint;

        /// <summary>Length of the message body in bytes.</summary>
        public int LengthBytes => _data.Length;

        /// <summary>Reads the next <paramref name="count"/> bytes of the body.</summary>
        public byte[] ReadBytes(int count)
        {
            long remaining = _data.Length - _reader.BaseStream.Position;
            if (count < 0 || count > remaining)
            {
                throw new InvalidOperationException("Cannot read " + count + " bytes; only " + remaining + " remain in the message.");
            }
            return _reader.ReadBytes(count);
        }

        /// <summary>Reads the next byte of the body.</summary>
        public byte ReadByte()
        {
            return _reader.ReadByte();
        }

        /// <summary>Reads a string written by <see cref="NetOutgoingMessage.Write(string)"/>.</summary>
        public string ReadString()
        {
            return _reader.ReadString();
        }
    }
}
