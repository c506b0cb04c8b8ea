/*
 * Drives a client's connections to a server from the caller's thread. StartTcp opens a socket
 * whose receive thread fills _tcpMessages, then blocks, polling every 5 ms, until the server
 * answers the token request. StartUdp joins a Lidgren connection to that TCP session through its
 * own token request and a challenge. The game then calls Update repeatedly to send keep-alives and
 * queued packets and to read replies, and ReadPacket to take the packets that Accept did not
 * handle itself. _errMessage, the stored credentials and the current channels are shared by all
 * these steps, and ConnectTcp replaces the TCP ones on each connect.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Lidgren.Network;
using Velnovio.Logging;
using Velnovio.Network;

namespace Velnovio.Client.Network
{
    /// <summary>
    /// Runs the client's side of the protocol: the token request, the login answer, the UDP join
    /// with its challenge and the keep-alive. Every packet from the server carries this client's
    /// session id as TargetID, which the receiving channel takes as its own.
    /// </summary>
    public class ClientTransceiver : IClientTransceiver
    {
        #region Constants

        /// <summary>
        /// Seconds, used whenever a caller passes a timeout of 0 or less.
        /// </summary>
        private const int DefaultTimeout = 5;
        /// <summary>
        /// Seconds, compared with differences of NetTime.Now, so at most one keep-alive goes out
        /// every five seconds.
        /// </summary>
        private const double KeepAliveInterval = 5;

        #endregion Constants

        #region Fields

        private string _serverName;
        private string _appName;
        private ILogger _logger;
        /// <summary>
        /// Reason for the last failed step; each failing step overwrites it, and nothing clears it
        /// on success.
        /// </summary>
        private string _errMessage = string.Empty;
        /// <summary>
        /// Kept from Login so that SwitchServer can log in again and Accept can answer the login
        /// server with a hash of the password.
        /// </summary>
        private string _userName = string.Empty;
        private string _password = string.Empty;

        private TcpNetConnection _tcpConnection = null;
        private NetChannel _tcpChannel = null;
        /// <summary>
        /// Each ConnectTcp makes a new queue. An old connection's receive thread still holds the
        /// old queue, so its Disconnect cannot land among the new connection's messages.
        /// </summary>
        private ConcurrentQueue<INetMessage> _tcpMessages = new ConcurrentQueue<INetMessage>();

        /// <summary>
        /// Null while there is no UDP connection; FailUdp and CloseConnections clear it together
        /// with _udpChannel.
        /// </summary>
        private NetClient _udpClient = null;
        private NetChannel _udpChannel = null;

        /// <summary>
        /// Packets for the game, filled by Accept and by a failed SwitchServer and drained by
        /// ReadPacket.
        /// </summary>
        private ConcurrentQueue<Packet> _packets = new ConcurrentQueue<Packet>();
        /// <summary>
        /// Starts at 0, so the first keep-alive goes out as soon as the TCP channel has a session
        /// id.
        /// </summary>
        private double _lastKeepAlive = 0;
        /// <summary>
        /// Set by Stop and cleared by ConnectTcp. While it is set, a closing connection is not
        /// reported as lost and no keep-alive is sent.
        /// </summary>
        private volatile bool _stopped = false;
        /// <summary>
        /// Reset by ConnectTcp, so each TCP connection passes at most one SessionDisconnected to
        /// the game.
        /// </summary>
        private bool _disconnectReported = false;

        #endregion Fields

        #region Properties

        public INetChannel TcpChannel { get { return _tcpChannel; } }

        public INetChannel UdpChannel { get { return _udpChannel; } }

        public string AppName { get { return _appName; } set { _appName = value; } }

        public string ErrMessage { get { return _errMessage; } }

        #endregion Properties

        public ClientTransceiver(string serverName, string appName, ILogger logger)
        {
            _serverName = serverName;
            _appName = appName;
            _logger = logger;
        }

        #region Start/Stop

        public bool StartTcp(string host, int port, int timeout)
        {
            // The token request runs only if the socket connected; either failure leaves its
            // reason in ErrMessage.
            return ConnectTcp(host, port, timeout) && RequestToken(_tcpChannel, timeout);
        }

        public bool StartUdp(string host, int port, int timeout)
        {
            try
            {
                // The server name is the Lidgren application identifier, which has to match the
                // server's for the connection to be accepted.
                _udpClient = new NetClient(new NetPeerConfiguration(_serverName));
                _udpClient.Start();
                _udpChannel = new NetChannel(UdpNetConnection.For(_udpClient.Connect(host, port)), _logger);

                // Polls the status every 5 ms. A Disconnected status or a passed timeout, for
                // example 5 s when 0 is given, shuts the client down through FailUdp.
                Stopwatch watch = Stopwatch.StartNew();
                while (_udpClient.ConnectionStatus != NetConnectionStatus.Connected)
                {
                    if (_udpClient.ConnectionStatus == NetConnectionStatus.Disconnected || watch.Elapsed.TotalSeconds > TimeoutSeconds(timeout))
                        return FailUdp("Unable to connect to UDP " + host + ":" + port + ".");
                    Thread.Sleep(5);
                }

                // The UDP channel gets its own token first; on failure, _errMessage already holds
                // the reason that WaitForPacket set.
                if (!RequestToken(_udpChannel, timeout)) return FailUdp(_errMessage);

                Packet request = _udpChannel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpAddServerConnectionRequest, NetDeliveryMethod.ReliableOrdered, false);
                // The TCP session id ties this connection to the TCP session, so StartTcp must
                // have succeeded first.
                request.Payload = _tcpChannel.SessionId;
                _udpChannel.AddPacket(request);

                // The server may send a challenge first, or answer with success or failure
                // straight away.
                Packet answer = WaitForPacket(_udpChannel, timeout, SystemOps.OpAddServerConnectChallenge, SystemOps.OpAddServerConnectSuccess, SystemOps.OpAddServerConnectFailed);
                if (answer != null && answer.MessageType == (short)SystemOps.OpAddServerConnectChallenge)
                {
                    Packet response = _udpChannel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpAddServerConnectChallengeResponse, NetDeliveryMethod.ReliableOrdered, false);
                    // Only a hash of the TCP token and the challenge string is sent, never the
                    // token itself.
                    response.Payload = NetworkUtility.OneWayHash(_tcpChannel.Token, (string)answer.Payload);
                    _udpChannel.AddPacket(response);
                    answer = WaitForPacket(_udpChannel, timeout, SystemOps.OpAddServerConnectSuccess, SystemOps.OpAddServerConnectFailed);
                }

                // Null means a timeout or a disconnect, whose reason WaitForPacket left in
                // _errMessage; a failure packet carries its reason as its payload.
                if (answer == null) return FailUdp(_errMessage);
                if (answer.MessageType != (short)SystemOps.OpAddServerConnectSuccess) return FailUdp((string)answer.Payload);

                // The UDP channel takes the TCP session's id and application domain, so packets on
                // either channel belong to one session.
                _udpChannel.State = ChannelState.Connected;
                _udpChannel.AssignSessionId(_tcpChannel.SessionId);
                _udpChannel.ApplicationDomainId = _tcpChannel.ApplicationDomainId;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception shuts the UDP client down and leaves its message as the reason.
                return FailUdp(ex.Message);
            }
        }

        public void Stop()
        {
            // Set before closing, so the Disconnect message that the receive thread queues is not
            // turned into a lost-connection packet.
            _stopped = true;
            CloseConnections();
        }

        #endregion Start/Stop

        #region Login

        public void Login(string userName, string password, bool useUdp)
        {
            _userName = userName;
            _password = password;

            // Falls back to TCP when useUdp is false or no UDP channel exists.
            NetChannel channel = useUdp && _udpChannel != null ? _udpChannel : _tcpChannel;
            Packet packet = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpLoginRequest, NetDeliveryMethod.ReliableOrdered, false);
            // Only the user name goes now; the password is used later, hashed, when Accept gets
            // the login server's response. The packet leaves at the channel's next Send.
            packet.Payload = userName;
            channel.AddPacket(packet);
        }

        /// <summary>
        /// Moves to another server: the old connections close, the new one gets the old token as
        /// login parameters and the stored user name again when login is set. A failed connect
        /// becomes an UnableToReconnectToServer packet.
        /// </summary>
        public void SwitchServer(string host, int port, short applicationDomainId, string token, bool login, bool useUdp)
        {
            // Both old connections close, and after the switch only TCP exists until StartUdp runs
            // again.
            CloseConnections();

            // A timeout of 0 means the 5 second default, both here and in RequestToken.
            bool connected = ConnectTcp(host, port, 0);
            if (connected)
            {
                // Queued ahead of the token request that RequestToken adds, and both go out in
                // WaitForPacket's Send.
                Packet loginParams = _tcpChannel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpLoginParams, NetDeliveryMethod.ReliableOrdered, false);
                loginParams.Payload = token;
                _tcpChannel.AddPacket(loginParams);
                connected = RequestToken(_tcpChannel, 0);
            }

            if (!connected)
            {
                // Built directly with the given token, and carries _errMessage so the game learns
                // why the switch failed.
                Packet failed = new Packet(token, (byte)PacketClass.ClassSystem, (short)MessageTypes32.UnableToReconnectToServer, (float)NetTime.Now, NetDeliveryMethod.ReliableOrdered);
                failed.Payload = _errMessage;
                _packets.Enqueue(failed);
                return;
            }

            _tcpChannel.ApplicationDomainId = applicationDomainId;
            // CloseConnections cleared the UDP channel, so this login always goes over TCP
            // whatever useUdp says.
            if (login) Login(_userName, _password, useUdp);
        }

        #endregion Login

        #region Update/Read

        public void Update()
        {
            // Queued packets go out before anything is read, and keep-alives go only on TCP.
            if (_tcpChannel != null)
            {
                SendKeepAlive();
                _tcpChannel.Send();
            }
            if (_udpChannel != null) _udpChannel.Send();

            // TCP is drained before UDP. Every packet read passes through Accept, which may queue
            // replies that go out on the next Update.
            Packet packet;
            while (_tcpChannel != null && (packet = ReadPacketFrom(_tcpChannel)) != null) Accept(packet, _tcpChannel);
            while (_udpChannel != null && (packet = ReadPacketFrom(_udpChannel)) != null) Accept(packet, _udpChannel);
        }

        public Packet ReadPacket()
        {
            Packet packet;
            // Takes one packet per call, or null when the queue is empty.
            if (_packets.TryDequeue(out packet)) return packet;
            return null;
        }

        #endregion Update/Read

        #region Support Methods

        private int TimeoutSeconds(int timeout)
        {
            // Example: 0 or -1 gives 5 seconds, and 10 gives 10.
            return timeout > 0 ? timeout : DefaultTimeout;
        }

        private bool ConnectTcp(string host, int port, int timeout)
        {
            TcpClient client = new TcpClient();
            try
            {
                // Wait returns false on a timeout. A refused or unresolved host makes it throw,
                // and GetBaseException takes the socket error out of the wrapping
                // AggregateException.
                if (!client.ConnectAsync(host, port).Wait(TimeoutSeconds(timeout) * 1000))
                {
                    client.Close();
                    _errMessage = "Timed out connecting to " + host + ":" + port + ".";
                    return false;
                }
            }
            catch (Exception ex)
            {
                client.Close();
                _errMessage = "Unable to connect to " + host + ":" + port + ". " + ex.GetBaseException().Message;
                return false;
            }

            // The old connection and channel are replaced rather than reused, and the flags are
            // reset for the new session. Start comes last, so the receive thread fills the new
            // queue.
            _tcpMessages = new ConcurrentQueue<INetMessage>();
            _tcpConnection = new TcpNetConnection(client.Client, _tcpMessages);
            _tcpChannel = new NetChannel(_tcpConnection, _logger);
            _stopped = false;
            _disconnectReported = false;
            _tcpConnection.Start();
            return true;
        }

        private bool RequestToken(NetChannel channel, int timeout)
        {
            channel.AddPacket(channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpTokenRequest, NetDeliveryMethod.ReliableOrdered, false));

            // The session id comes separately, from the TargetID of this or later packets, in
            // ReadPacketFrom.
            Packet response = WaitForPacket(channel, timeout, SystemOps.OpTokenResponse);
            if (response == null) return false;

            // Kept on the channel for the UDP challenge and for hashing the login password.
            channel.Token = (string)response.Payload;
            return true;
        }

        /// <summary>
        /// Sends what the channel queued, then reads it until a system packet of one of the given
        /// types comes; the packets before it are taken as usual. A disconnect or the timeout
        /// gives null with the reason in ErrMessage.
        /// </summary>
        private Packet WaitForPacket(NetChannel channel, int timeout, params SystemOps[] messageTypes)
        {
            // Sends everything queued, including the request just added, before waiting.
            channel.Send();
            Stopwatch watch = Stopwatch.StartNew();

            // An empty read sleeps 5 ms, so with a timeout of 0 the loop gives up after about 5
            // seconds.
            while (watch.Elapsed.TotalSeconds < TimeoutSeconds(timeout))
            {
                Packet packet = ReadPacketFrom(channel);
                if (packet == null)
                {
                    Thread.Sleep(5);
                    continue;
                }

                if (packet.MessageClass == (byte)PacketClass.ClassSystem)
                {
                    // A match is returned without passing through Accept, so it is neither handled
                    // there nor queued for the game.
                    if (Array.IndexOf(messageTypes, (SystemOps)packet.MessageType) >= 0) return packet;

                    // The server's SessionDisconnected ends the wait with its payload as the
                    // reason, and it is not queued for the game.
                    if (packet.MessageType == (short)MessageTypes32.SessionDisconnected)
                    {
                        _errMessage = packet.Payload as string;
                        return null;
                    }
                }

                // Any other packet, system or not, is handled as in Update, so nothing that
                // arrives during the wait is lost.
                Accept(packet, channel);
            }

            _errMessage = "Timed out waiting for the server.";
            return null;
        }

        /// <summary>
        /// The next packet read from the channel's connection, or null when none is waiting. A
        /// connection that closes without the server's SessionDisconnected gives one of our own.
        /// </summary>
        private Packet ReadPacketFrom(NetChannel channel)
        {
            INetMessage message;
            // Connect and status messages, and a Disconnect after Stop, are skipped until a Data
            // message or a reportable Disconnect is found.
            while ((message = ReadMessageFrom(channel)) != null)
            {
                // Each message is disposed once read, whichever way the loop leaves it.
                using (message)
                {
                    if (message.MessageType == NetMessageType.Data)
                    {
                        Packet packet = new Packet(message.ReadBytes(message.LengthBytes), channel.Token);
                        packet.IsUDP = channel.IsUDPChannel;
                        packet.ReceivedTime = NetTime.Now;
                        // Packets from the server carry its time and this client's session id, so
                        // the channel learns both here.
                        channel.UpdateServerTime(packet);
                        if (packet.TargetID > 0) channel.AssignSessionId(packet.TargetID);
                        return packet;
                    }

                    if (message.MessageType == NetMessageType.Disconnect && !_stopped)
                    {
                        // Uses the channel's server time and its own session id as target, like a
                        // SessionDisconnected from the server.
                        Packet lost = new Packet(channel.Token, (byte)PacketClass.ClassSystem, (short)MessageTypes32.SessionDisconnected, channel.GetServerTime(), NetDeliveryMethod.ReliableOrdered);
                        lost.TargetID = channel.SessionId;
                        lost.IsUDP = channel.IsUDPChannel;
                        lost.Payload = "The connection to the server was lost. " + message.ReadString();
                        return lost;
                    }
                }
            }
            return null;
        }

        private INetMessage ReadMessageFrom(NetChannel channel)
        {
            if (channel == _tcpChannel)
            {
                INetMessage message;
                return _tcpMessages.TryDequeue(out message) ? message : null;
            }

            // Read into a local so that the null check and the read use the same client.
            NetClient udpClient = _udpClient;
            return udpClient == null ? null : NetMessage.Read(udpClient);
        }

        /// <summary>
        /// Handles the packets that belong to the transceiver and queues the rest for the game;
        /// only the first SessionDisconnected of a session is passed on.
        /// </summary>
        private void Accept(Packet packet, NetChannel channel)
        {
            if (packet.MessageClass == (byte)PacketClass.ClassSystem)
            {
                switch (packet.MessageType)
                {
                    // A token that arrives outside a wait replaces the channel's token.
                    case (short)SystemOps.OpTokenResponse:
                        channel.Token = (string)packet.Payload;
                        return;
                    case (short)SystemOps.OpKeepAlive:
                        return;
                    // The login server's response is answered with a hash of the stored password
                    // and the TCP token, even on the UDP channel.
                    case (short)LoginServerMessages.MT_LOGIN_SERVER_LOGIN_RESPONSE:
                        Packet response = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)LoginServerMessages.MT_LOGIN_CLIENT_LOGIN_RESPONSE_MESSAGE, NetDeliveryMethod.ReliableOrdered, false);
                        response.Payload = NetworkUtility.OneWayHash(_password, _tcpChannel.Token);
                        channel.AddPacket(response);
                        return;
                    case (short)MessageTypes32.SessionDisconnected:
                        // Later SessionDisconnected packets of the same connection are dropped;
                        // the first one falls through to be queued.
                        if (_disconnectReported) return;
                        _disconnectReported = true;
                        break;
                }
            }

            _packets.Enqueue(packet);
        }

        private void SendKeepAlive()
        {
            // Example: with the last keep-alive at 100.0 s, an Update at 103.0 sends nothing and
            // one at 105.0 sends. No keep-alive goes before a session id exists.
            if (_stopped || _tcpChannel.SessionId == 0 || NetTime.Now - _lastKeepAlive < KeepAliveInterval) return;

            _lastKeepAlive = NetTime.Now;
            _tcpChannel.AddPacket(_tcpChannel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpKeepAlive, NetDeliveryMethod.ReliableUnordered, false));
        }

        private bool FailUdp(string reason)
        {
            // Clearing both fields makes UdpChannel null, so Login falls back to TCP.
            _errMessage = reason;
            if (_udpClient != null) _udpClient.Shutdown(reason);
            _udpClient = null;
            _udpChannel = null;
            return false;
        }

        private void CloseConnections()
        {
            // The TCP channel is left in place; only its connection closes.
            if (_tcpConnection != null) _tcpConnection.Disconnect("Closed by the client.");
            if (_udpClient != null) _udpClient.Shutdown("Closed by the client.");
            _udpClient = null;
            _udpChannel = null;
        }

        #endregion Support Methods
    }
}
