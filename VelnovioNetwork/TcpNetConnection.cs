using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lidgren.Network;

namespace Velnovio.Network
{
    /// <summary>
    /// A TCP socket that carries packets framed by a four-byte length. Its receive thread queues a
    /// Data message per frame and one Disconnect message when the socket closes.
    /// </summary>
    public class TcpNetConnection : INetConnection
    {
        private Socket _socket;
        private IPEndPoint _remoteEndPoint;
        private ConcurrentQueue<INetMessage> _messages;
        private long _lastReceivedTime = 0;
        private object _sendSync = new object();
        private int _closed = 0;

        public IPEndPoint RemoteEndpoint { get { return _remoteEndPoint; } }

        public string ConnectionID { get { return _remoteEndPoint.ToString(); } }

        public bool IsUdp { get { return false; } }

        public long LastReceivedTime { get { return Interlocked.Read(ref _lastReceivedTime); } }

        public bool IsConnected { get { return _closed == 0; } }

        /// <summary>
        /// Takes a connected socket; messages read from it go to the given queue once Start runs.
        /// </summary>
        public TcpNetConnection(Socket socket, ConcurrentQueue<INetMessage> messages)
        {
            _socket = socket;
            _socket.NoDelay = true;
            _remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            _messages = messages;
            _lastReceivedTime = DateTime.Now.Ticks;
        }

        public void Start()
        {
            Thread receiveThread = new Thread(ReceiveLoop);
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        /// <summary>
        /// A TCP connection is accepted before it is reported, so there is nothing to approve.
        /// </summary>
        public void Approve()
        {
        }

        public void SendBytes(byte[] data, NetDeliveryMethod deliveryMethod)
        {
            if (_closed != 0) return;

            byte[] frame = new byte[data.Length + 4];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);

            try
            {
                lock (_sendSync)
                {
                    _socket.Send(frame);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Disconnect(string reason)
        {
            Close();
        }

        private void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;

            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed by the other side
            }
            _socket.Close();
        }

        private void ReceiveLoop()
        {
            byte[] lengthBytes = new byte[4];

            try
            {
                while (ReadFully(lengthBytes))
                {
                    byte[] data = new byte[BitConverter.ToInt32(lengthBytes, 0)];
                    if (!ReadFully(data)) break;

                    Interlocked.Exchange(ref _lastReceivedTime, DateTime.Now.Ticks);
                    _messages.Enqueue(new NetMessage(NetMessageType.Data, this, data));
                }
            }
            catch (Exception)
            {
                // a reset or a local close ends the connection like an orderly close
            }

            Close();
            _messages.Enqueue(new NetMessage(NetMessageType.Disconnect, this, "Connection closed."));
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = _socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }
    }
}
