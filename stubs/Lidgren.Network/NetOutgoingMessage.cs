// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System;
using System.IO;
using System.Text;

namespace Lidgren.Network
{
    /// <summary>A message being built for sending; create it with <see cref="NetPeer.CreateMessage"/>.</summary>
    public class NetOutgoingMessage
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        internal NetOutgoingMessage()
        {
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }

        /// <summary>Number of bytes written so far.</summary>
        public int LengthBytes => (int)_stream.Length;

        /// <summary>Appends raw bytes.</summary>
        public void Write(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            _writer.Write(data);
        }

        /// <summary>Appends a length-prefixed UTF-8 string, read back by <see cref="NetIncomingMessage.ReadString"/>.</summary>
        public void Write(string text)
        {
            _writer.Write(text ?? string.Empty);
        }

        /// <summary>Copies the written bytes into <paramref name="target"/> starting at <paramref name="offset"/>.</summary>
        internal void CopyTo(byte[] target, int offset)
        {
            _writer.Flush();
            Buffer.BlockCopy(_stream.GetBuffer(), 0, target, offset, (int)_stream.Length);
        }
    }
}
