/*
 * Listens for TCP clients and merges the events of all of them into one queue. A background accept
 * thread registers each new TcpNetConnection, queues its Connect message and only then starts its
 * receive thread, so Connect comes before that connection's Data and Disconnect messages. The
 * consumer polls ReadMessage, which counts Data messages and unregisters a connection when its
 * Disconnect is read. Disconnect stops the listener and closes every connection still registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lidgren.Network;
using Velnovio.Logging;

namespace Velnovio.Network
{
    public class TcpNetServer : ITcpNetServer
    {
        private TcpListener _listener = null;
        private ILogger _logger;
        /// <summary>
        /// In seconds; it becomes the send timeout, in milliseconds, of each accepted socket.
        /// </summary>
        private int _timeout = 0;
        private volatile bool _isConnected = false;
        private long _packetsReceived = 0;
        private ConcurrentQueue<INetMessage> _messages = new ConcurrentQueue<INetMessage>();
        /// <summary>
        /// Connections accepted and not yet read as disconnected. It is guarded by _connectionSync
        /// because the accept thread, ReadMessage and Disconnect all change it.
        /// </summary>
        private List<TcpNetConnection> _connections = new List<TcpNetConnection>();
        private object _connectionSync = new object();

        public bool IsConnected { get { return _isConnected; } }

        public NetPeerStatus NetStatus { get { return _isConnected ? NetPeerStatus.Running : NetPeerStatus.NotRunning; } }

        public long PacketsReceived { get { return Interlocked.Read(ref _packetsReceived); } }

        public int MessageQueueCount { get { return _messages.Count; } }

        public void Connect(string ip, int port, int timeout, ILogger logger)
        {
            _logger = logger;
            _timeout = timeout;
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _listener.Start();
            _isConnected = true;
            _logger.Info("TCP Server started on port " + port);

            Thread acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Disconnect()
        {
            // Cleared before Stop so that the exception Stop raises in AcceptSocket ends the loop
            // without being logged.
            _isConnected = false;
            if (_listener != null) _listener.Stop();

            lock (_connectionSync)
            {
                foreach (TcpNetConnection connection in _connections)
                {
                    connection.Disconnect("The server is shutting down.");
                }
                _connections.Clear();
            }
        }

        public INetMessage ReadMessage()
        {
            INetMessage message;
            if (!_messages.TryDequeue(out message)) return null;

            // Data is counted only when it is read, so PacketsReceived lags behind the queue.
            // Connect and Disconnect messages are part of MessageQueueCount but are never counted
            // here.
            if (message.MessageType == NetMessageType.Data)
                Interlocked.Increment(ref _packetsReceived);
            else if (message.MessageType == NetMessageType.Disconnect)
                lock (_connectionSync) { _connections.Remove(message.SenderConnection as TcpNetConnection); }

            return message;
        }

        private void AcceptLoop()
        {
            while (_isConnected)
            {
                try
                {
                    Socket socket = _listener.AcceptSocket();
                    // Example: a timeout of 5 gives 5000 ms, while 0 leaves sends without a
                    // timeout.
                    socket.SendTimeout = _timeout * 1000;

                    TcpNetConnection connection = new TcpNetConnection(socket, _messages);
                    lock (_connectionSync) { _connections.Add(connection); }
                    _messages.Enqueue(new NetMessage(NetMessageType.Connect, connection, new byte[0]));
                    connection.Start();
                }
                catch (Exception ex)
                {
                    // Stop ends AcceptSocket with an exception; anything else is logged.
                    if (_isConnected) _logger.Error("TcpNetServer.AcceptLoop", ex);
                }
            }
        }
    }
}
