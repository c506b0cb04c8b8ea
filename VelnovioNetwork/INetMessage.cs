using System;

namespace Velnovio.Network
{
    /// <summary>
    /// One message read from a TCP or UDP server: data, a log text or a connection event.
    /// </summary>
    public interface INetMessage : IDisposable
    {
        NetMessageType MessageType { get; }
        INetConnection SenderConnection { get; }
        int LengthBytes { get; }
        byte[] ReadBytes(int numberOfBytes);
        string ReadString();
    }
}
