// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project, speaking a tiny protocol of its own over UDP:
// the first byte of every datagram is a PacketKind. There are no acks, resends or ordering for
// data (only the connect request is re-sent until answered): the project only runs it on loopback.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lidgren.Network
{
    /// <summary>First byte of every datagram of this replacement's protocol.</summary>
    internal enum PacketKind : byte
    {
        /// <summary>Followed by the app identifier string.</summary>
        Connect = 1,
        /// <summary>Followed by an accepted flag and a reason string.</summary>
        ConnectResponse = 2,
        /// <summary>Followed by the message bytes.</summary>
        Data = 3,
        /// <summary>Followed by the bye text.</summary>
        Disconnect = 4
    }

    /// <summary>
    /// A UDP endpoint holding connections to remote peers. Received datagrams are handled on a
    /// background thread and surface as messages read with <see cref="ReadMessage"/>.
    /// </summary>
    public class NetPeer
    {
        private const int SioUdpConnReset = -1744830452;
        private const int PollMicroseconds = 50000;
        private const double HeartbeatInterval = 0.05;
        internal const double ConnectResendInterval = 0.25;
        private const double ConnectTimeout = 5.0;

        private readonly NetPeerConfiguration _configuration;
        private readonly NetPeerStatistics _statistics = new NetPeerStatistics();
        private readonly ConcurrentQueue<NetIncomingMessage> _incoming = new ConcurrentQueue<NetIncomingMessage>();
        private readonly Dictionary<IPEndPoint, NetConnection> _connections = new Dictionary<IPEndPoint, NetConnection>();
        private readonly object _syncRoot = new object();
        private volatile NetPeerStatus _status = NetPeerStatus.NotRunning;
        private volatile Socket _socket;
        private Thread _receiveThread;
        private double _nextHeartbeat;
        private int _port;

        /// <summary>Creates a peer; call <see cref="Start"/> to open the socket.</summary>
        public NetPeer(NetPeerConfiguration config)
        {
            if (config == null) throw new ArgumentNullException("config");
            _configuration = config;
        }

        /// <summary>The configuration given at construction.</summary>
        public NetPeerConfiguration Configuration => _configuration;

        /// <summary>Current state of the peer.</summary>
        public NetPeerStatus Status => _status;

        /// <summary>Message counters.</summary>
        public NetPeerStatistics Statistics => _statistics;

        /// <summary>The local port the socket is bound to once started.</summary>
        public int Port => _port;

        /// <summary>Number of messages waiting to be read.</summary>
        public int UnreadMessagesCount => _incoming.Count;

        /// <summary>A copy of the list of connected connections.</summary>
        public List<NetConnection> Connections
        {
            get
            {
                lock (_syncRoot)
                {
                    var result = new List<NetConnection>();
                    foreach (NetConnection connection in _connections.Values)
                    {
                        if (connection.Status == NetConnectionStatus.Connected) result.Add(connection);
                    }
                    return result;
                }
            }
        }

        /// <summary>Lock guarding the connection table and connection state changes.</summary>
        internal object SyncRoot => _syncRoot;

        /// <summary>Whether this peer answers connect requests (true for servers).</summary>
        internal virtual bool AcceptsIncomingConnections => false;

        /// <summary>Binds the socket to LocalAddress:Port and starts the receive thread.</summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                if (_status != NetPeerStatus.NotRunning) return;
                _status = NetPeerStatus.Starting;
            }

            IPAddress address = _configuration.LocalAddress ?? IPAddress.Any;
            var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                DisableConnectionReset(socket);
                socket.Bind(new IPEndPoint(address, _configuration.Port));
            }
            catch
            {
                socket.Close();
                _status = NetPeerStatus.NotRunning;
                throw;
            }

            _socket = socket;
            _port = ((IPEndPoint)socket.LocalEndPoint).Port;
            _status = NetPeerStatus.Running;
            _receiveThread = new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "Lidgren.Network receive" };
            _receiveThread.Start();
        }

        /// <summary>Disconnects every connection with <paramref name="bye"/>, closes the socket and stops the receive thread.</summary>
        public void Shutdown(string bye)
        {
            lock (_syncRoot)
            {
                if (_status != NetPeerStatus.Running) return;
                _status = NetPeerStatus.ShutdownRequested;
                foreach (NetConnection connection in new List<NetConnection>(_connections.Values))
                {
                    connection.Disconnect(bye);
                }
            }

            Socket socket = _socket;
            _socket = null;
            socket.Close();
            if (_receiveThread != null && _receiveThread != Thread.CurrentThread) _receiveThread.Join(1000);
            _receiveThread = null;
            _status = NetPeerStatus.NotRunning;
        }

        /// <summary>Returns the next incoming message, or null when there is none (never blocks).</summary>
        public NetIncomingMessage ReadMessage()
        {
            NetIncomingMessage message;
            return _incoming.TryDequeue(out message) ? message : null;
        }

        /// <summary>Creates an empty message to fill and send.</summary>
        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        /// <summary>Returns a message to the library; this replacement does nothing with it.</summary>
        public void Recycle(NetIncomingMessage msg)
        {
        }

        /// <summary>Creates an outgoing connection and sends the first connect request.</summary>
        internal NetConnection InitiateConnection(IPEndPoint remoteEndPoint)
        {
            lock (_syncRoot)
            {
                if (_status != NetPeerStatus.Running) throw new InvalidOperationException("Call Start() before connecting.");
                if (_connections.ContainsKey(remoteEndPoint)) throw new InvalidOperationException("Already connected to " + remoteEndPoint + ".");

                var connection = new NetConnection(this, remoteEndPoint, NetConnectionStatus.InitiatedConnect);
                connection.ConnectStarted = NetTime.Now;
                connection.NextConnectSend = connection.ConnectStarted + ConnectResendInterval;
                _connections.Add(remoteEndPoint, connection);
                SendRaw(remoteEndPoint, BuildConnect(_configuration.AppIdentifier));
                return connection;
            }
        }

        /// <summary>Any connection in the table whatever its status, or null.</summary>
        internal NetConnection FirstConnection()
        {
            lock (_syncRoot)
            {
                foreach (NetConnection connection in _connections.Values) return connection;
                return null;
            }
        }

        /// <summary>
        /// Sets a connection's status (caller holds <see cref="SyncRoot"/>). Becoming Connected or
        /// Disconnected queues a StatusChanged message; Disconnected also drops the connection.
        /// </summary>
        internal void ChangeStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            connection.Status = status;
            if (status == NetConnectionStatus.Disconnected) _connections.Remove(connection.RemoteEndPoint);
            if (status != NetConnectionStatus.Connected && status != NetConnectionStatus.Disconnected) return;

            var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.UTF8))
            {
                writer.Write((byte)status);
                writer.Write(reason ?? string.Empty);
            }
            Enqueue(NetIncomingMessageType.StatusChanged, connection, body.ToArray());
        }

        /// <summary>Sends one datagram; returns false if the socket is closed or the send failed.</summary>
        internal bool SendRaw(IPEndPoint remoteEndPoint, byte[] datagram)
        {
            Socket socket = _socket;
            if (socket == null) return false;
            try
            {
                socket.SendTo(datagram, remoteEndPoint);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        internal static byte[] BuildConnect(string appIdentifier)
        {
            return BuildPacket(PacketKind.Connect, writer => writer.Write(appIdentifier));
        }

        internal static byte[] BuildConnectResponse(bool accepted, string reason)
        {
            return BuildPacket(PacketKind.ConnectResponse, writer =>
            {
                writer.Write(accepted);
                writer.Write(reason ?? string.Empty);
            });
        }

        internal static byte[] BuildDisconnect(string bye)
        {
            return BuildPacket(PacketKind.Disconnect, writer => writer.Write(bye ?? string.Empty));
        }

        internal static byte[] BuildData(NetOutgoingMessage message)
        {
            var datagram = new byte[1 + message.LengthBytes];
            datagram[0] = (byte)PacketKind.Data;
            message.CopyTo(datagram, 1);
            return datagram;
        }

        private static byte[] BuildPacket(PacketKind kind, Action<BinaryWriter> writeBody)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)kind);
                writeBody(writer);
            }
            return stream.ToArray();
        }

        /// <summary>Stops Windows from reporting ICMP port-unreachable as a receive error, where supported.</summary>
        private static void DisableConnectionReset(Socket socket)
        {
            try
            {
                socket.IOControl(SioUdpConnReset, new byte[] { 0, 0, 0, 0 }, null);
            }
            catch (SocketException)
            {
            }
            catch (NotSupportedException)
            {
            }
        }

        private void ReceiveLoop(Socket socket)
        {
            var buffer = new byte[65536];
            while (_status == NetPeerStatus.Running)
            {
                try
                {
                    if (socket.Poll(PollMicroseconds, SelectMode.SelectRead))
                    {
                        EndPoint sender = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        int length = socket.ReceiveFrom(buffer, ref sender);
                        if (length > 0) HandleDatagram(buffer, length, (IPEndPoint)sender);
                    }
                }
                catch (SocketException)
                {
                    // E.g. a connection reset caused by an ICMP reply; keep receiving (the loop ends once the socket is closed).
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Heartbeat();
            }
        }

        private void HandleDatagram(byte[] buffer, int length, IPEndPoint sender)
        {
            var kind = (PacketKind)buffer[0];
            if (kind == PacketKind.Data)
            {
                HandleData(buffer, length, sender);
                return;
            }

            try
            {
                using (var reader = new BinaryReader(new MemoryStream(buffer, 1, length - 1), Encoding.UTF8))
                {
                    switch (kind)
                    {
                        case PacketKind.Connect:
                            HandleConnect(reader.ReadString(), sender);
                            break;
                        case PacketKind.ConnectResponse:
                            bool accepted = reader.ReadBoolean();
                            HandleConnectResponse(accepted, reader.ReadString(), sender);
                            break;
                        case PacketKind.Disconnect:
                            HandleDisconnect(reader.ReadString(), sender);
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // Truncated datagram: ignore it.
            }
        }

        private void HandleConnect(string appIdentifier, IPEndPoint sender)
        {
            if (!AcceptsIncomingConnections) return;
            if (appIdentifier != _configuration.AppIdentifier)
            {
                SendRaw(sender, BuildConnectResponse(false, "Wrong application identifier"));
                return;
            }

            lock (_syncRoot)
            {
                NetConnection existing;
                if (_connections.TryGetValue(sender, out existing))
                {
                    existing.ResendLastAnswer();
                    return;
                }
                if (_connections.Count >= _configuration.MaximumConnections)
                {
                    SendRaw(sender, BuildConnectResponse(false, "Server full"));
                    return;
                }

                var connection = new NetConnection(this, sender, NetConnectionStatus.RespondedAwaitingApproval);
                _connections.Add(sender, connection);
                if (_configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval))
                {
                    Enqueue(NetIncomingMessageType.ConnectionApproval, connection, new byte[0]);
                }
                else
                {
                    connection.Approve();
                }
            }
        }

        private void HandleConnectResponse(bool accepted, string reason, IPEndPoint sender)
        {
            lock (_syncRoot)
            {
                NetConnection connection;
                if (!_connections.TryGetValue(sender, out connection) || connection.Status != NetConnectionStatus.InitiatedConnect) return;
                if (accepted)
                {
                    ChangeStatus(connection, NetConnectionStatus.Connected, "Connected");
                }
                else
                {
                    ChangeStatus(connection, NetConnectionStatus.Disconnected, reason);
                }
            }
        }

        private void HandleDisconnect(string bye, IPEndPoint sender)
        {
            lock (_syncRoot)
            {
                NetConnection connection;
                if (_connections.TryGetValue(sender, out connection))
                {
                    ChangeStatus(connection, NetConnectionStatus.Disconnected, bye);
                }
            }
        }

        private void HandleData(byte[] buffer, int length, IPEndPoint sender)
        {
            NetConnection connection;
            lock (_syncRoot)
            {
                if (!_connections.TryGetValue(sender, out connection) || connection.Status != NetConnectionStatus.Connected) return;
            }

            var payload = new byte[length - 1];
            Buffer.BlockCopy(buffer, 1, payload, 0, payload.Length);
            _statistics.CountReceived();
            Enqueue(NetIncomingMessageType.Data, connection, payload);
        }

        /// <summary>Re-sends unanswered connect requests and times out the ones waiting too long.</summary>
        private void Heartbeat()
        {
            double now = NetTime.Now;
            if (now < _nextHeartbeat) return;
            _nextHeartbeat = now + HeartbeatInterval;

            lock (_syncRoot)
            {
                if (_connections.Count == 0) return;
                foreach (NetConnection connection in new List<NetConnection>(_connections.Values))
                {
                    if (connection.Status != NetConnectionStatus.InitiatedConnect) continue;
                    if (now - connection.ConnectStarted >= ConnectTimeout)
                    {
                        ChangeStatus(connection, NetConnectionStatus.Disconnected, "Connection timed out");
                    }
                    else if (now >= connection.NextConnectSend)
                    {
                        connection.NextConnectSend = now + ConnectResendInterval;
                        SendRaw(connection.RemoteEndPoint, BuildConnect(_configuration.AppIdentifier));
                    }
                }
            }
        }

        private void Enqueue(NetIncomingMessageType type, NetConnection connection, byte[] body)
        {
            _incoming.Enqueue(new NetIncomingMessage(type, connection, connection.RemoteEndPoint, body));
        }
    }
}
