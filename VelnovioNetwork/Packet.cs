/*
 * Holds one message and converts it to and from a fixed binary layout written with BinaryWriter.
 * GetBytes writes a 19-byte header, then the payload, which WritePayload encodes as a one-byte tag
 * followed by the value. The byte[] constructor reads the same fields back in the same order, and
 * ReadPayload picks the value's type from the tag. Anything without its own tag goes through
 * BinaryFormatter. Token, ReceivedTime and IsUDP stay in memory and are not part of the layout.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// One message between client and server. On the wire: SourceID first, then TargetID, class,
    /// type, application domain id, sent time, delivery method, RequiresLogin and the payload
    /// behind a type tag. The token is never sent; each side fills it in from its channel.
    /// </summary>
    public class Packet
    {
        #region Payload Tags

        /// <summary>
        /// These tag values are part of the format, so both sides must agree on them. Renumbering
        /// one makes packets from the other side read as the wrong type.
        /// </summary>
        private const byte TagNull = 0;
        private const byte TagString = 1;
        private const byte TagBool = 2;
        private const byte TagByte = 3;
        private const byte TagShort = 4;
        private const byte TagInt = 5;
        private const byte TagLong = 6;
        private const byte TagFloat = 7;
        private const byte TagDouble = 8;
        private const byte TagBytes = 9;
        private const byte TagSerialized = 10;

        #endregion

        #region Fields

        private int _sourceId = 0;
        private int _targetId = 0;
        private byte _messageClass = 0;
        private short _messageType = 0;
        private short _applicationDomainId = 0;
        private float _sentTime = 0;
        /// <summary>
        /// Not written by GetBytes; only local code sets it.
        /// </summary>
        private double _receivedTime = 0;
        private NetDeliveryMethod _deliveryMethod = NetDeliveryMethod.ReliableOrdered;
        private bool _requiresLogin = false;
        private bool _isUdp = false;
        private object _payload = null;
        /// <summary>
        /// Not serialized; the byte[] constructor takes it as an argument instead.
        /// </summary>
        private string _token = string.Empty;

        #endregion

        #region Properties

        public int SourceID { get { return _sourceId; } set { _sourceId = value; } }

        public int TargetID { get { return _targetId; } set { _targetId = value; } }

        public byte MessageClass { get { return _messageClass; } }

        public short MessageType { get { return _messageType; } }

        public short ApplicationDomainId { get { return _applicationDomainId; } set { _applicationDomainId = value; } }

        public float SentTime { get { return _sentTime; } }

        public double ReceivedTime { get { return _receivedTime; } set { _receivedTime = value; } }

        public NetDeliveryMethod DeliveryMethod { get { return _deliveryMethod; } }

        public bool RequiresLogin { get { return _requiresLogin; } set { _requiresLogin = value; } }

        public bool IsUDP { get { return _isUdp; } set { _isUdp = value; } }

        /// <summary>
        /// null, a string, bool, number or byte[]; an AppServerList goes as its bytes and is read
        /// back as a byte[]; any other object must be [Serializable].
        /// </summary>
        public object Payload { get { return _payload; } set { _payload = value; } }

        public string Token { get { return _token; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Reads a packet from the bytes that GetBytes wrote.
        /// </summary>
        public Packet(byte[] buffer, string token)
        {
            // The token comes from the caller, not from the bytes.
            _token = token;

            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // The order and widths must match GetBytes: 4 + 4 + 1 + 2 + 2 + 4 + 1 + 1 = 19
                // header bytes before the payload tag.
                _sourceId = reader.ReadInt32();
                _targetId = reader.ReadInt32();
                _messageClass = reader.ReadByte();
                _messageType = reader.ReadInt16();
                _applicationDomainId = reader.ReadInt16();
                _sentTime = reader.ReadSingle();
                // NetDeliveryMethod is a byte-sized Lidgren enum, so a single byte round-trips it.
                _deliveryMethod = (NetDeliveryMethod)reader.ReadByte();
                _requiresLogin = reader.ReadBoolean();
                _payload = ReadPayload(reader);
            }
        }

        public Packet(string token, byte messageClass, short messageType, float sentTime, NetDeliveryMethod deliveryMethod)
        {
            _token = token;
            _messageClass = messageClass;
            _messageType = messageType;
            _sentTime = sentTime;
            _deliveryMethod = deliveryMethod;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The packet's bytes for sending.
        /// </summary>
        public byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // SourceID is written first so NetworkUtility.GetSourceID can read it at offset 0
                // without parsing the rest.
                writer.Write(_sourceId);
                writer.Write(_targetId);
                writer.Write(_messageClass);
                writer.Write(_messageType);
                writer.Write(_applicationDomainId);
                writer.Write(_sentTime);
                writer.Write((byte)_deliveryMethod);
                writer.Write(_requiresLogin);
                // An AppServerList is replaced by its own bytes, so it travels under the
                // byte-array tag. The receiver gets a byte[] that the AppServerList(byte[])
                // constructor can parse.
                WritePayload(writer, _payload is AppServerList ? ((AppServerList)_payload).GetBytes() : _payload);
                writer.Flush();

                // Example: a packet with a null payload is 20 bytes, 19 of header plus one tag. A
                // payload of "hi" adds a tag, a one-byte length prefix and two UTF-8 bytes, 23
                // bytes in all.
                return stream.ToArray();
            }
        }

        private static void WritePayload(BinaryWriter writer, object payload)
        {
            // The is-tests match the boxed type exactly, so a uint, char or enum payload matches
            // none of them and falls through to BinaryFormatter.
            if (payload == null) writer.Write(TagNull);
            else if (payload is string) { writer.Write(TagString); writer.Write((string)payload); }
            else if (payload is bool) { writer.Write(TagBool); writer.Write((bool)payload); }
            else if (payload is byte) { writer.Write(TagByte); writer.Write((byte)payload); }
            else if (payload is short) { writer.Write(TagShort); writer.Write((short)payload); }
            else if (payload is int) { writer.Write(TagInt); writer.Write((int)payload); }
            else if (payload is long) { writer.Write(TagLong); writer.Write((long)payload); }
            else if (payload is float) { writer.Write(TagFloat); writer.Write((float)payload); }
            else if (payload is double) { writer.Write(TagDouble); writer.Write((double)payload); }
            else if (payload is byte[])
            {
                byte[] bytes = (byte[])payload;
                writer.Write(TagBytes);
                // The length goes first because BinaryWriter.Write(byte[]) writes no length of its
                // own.
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else
            {
                writer.Write(TagSerialized);
                // Flushes so the tag byte is in the stream before BinaryFormatter writes to
                // BaseStream directly.
                writer.Flush();
                new BinaryFormatter().Serialize(writer.BaseStream, payload);
            }
        }

        private static object ReadPayload(BinaryReader reader)
        {
            // Reads the tag written by WritePayload, then exactly the value that tag implies.
            switch (reader.ReadByte())
            {
                case TagString: return reader.ReadString();
                case TagBool: return reader.ReadBoolean();
                case TagByte: return reader.ReadByte();
                case TagShort: return reader.ReadInt16();
                case TagInt: return reader.ReadInt32();
                case TagLong: return reader.ReadInt64();
                case TagFloat: return reader.ReadSingle();
                case TagDouble: return reader.ReadDouble();
                // Reads the length first, then that many bytes; a short buffer yields fewer bytes
                // than the length said.
                case TagBytes: return reader.ReadBytes(reader.ReadInt32());
                // Deserializes from the underlying stream at its current position, just after the
                // tag.
                case TagSerialized: return new BinaryFormatter().Deserialize(reader.BaseStream);
                // TagNull, and any tag not listed above, yields a null payload.
                default: return null;
            }
        }

        #endregion

        public override string ToString()
        {
            // Uses the payload's own ToString, so a byte[] payload shows as its type name rather
            // than its contents.
            return "Packet " + _messageClass + " " + _messageType + " from " + _sourceId + " to " + _targetId +
                " domain " + _applicationDomainId + " payload " + (_payload == null ? "none" : _payload.ToString());
        }
    }
}
