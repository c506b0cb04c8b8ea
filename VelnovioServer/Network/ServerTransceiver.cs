/*
 * Accepts client connections over a UDP server and a TCP server, gives each new connection its own
 * session id and Client record, and turns incoming data into Packet objects for other code to pull
 * with ReadPacket, while logouts are queued as ServerMessage objects for ReadMessage. StartTcp or
 * StartUdp must follow setting ServerName; each creates the one-shot timer that drives every pass:
 * drain UDP messages, drain TCP messages, scan for link-dead clients, then start a background send
 * task unless one is still running, and finally re-arm the timer. Sessions live in _clients, keyed
 * by session id, with _channelEPLookup mapping a remote end point string (or a channel id when
 * there is no end point) to its session. A client that already has one logged-in channel can
 * attach a channel of the other kind through a challenge, answered with a hash of the logged-in
 * channel's token and a random salt. Names given to channels are mapped to sessions through
 * _clientNameLookup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ninject;
using Velnovio.Logging;
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    public class ServerTransceiver: IServerTransceiver
    {
        /// <summary>
        /// Prefix for _cache keys; the requesting channel's session id is appended, so session 42
        /// gives "AddConnectionChallenge42" and each session has at most one pending challenge.
        /// </summary>
        private const string AddConnectionChallengeKey = "AddConnectionChallenge";
        #region Constants

        /// <summary>
        /// Passed to the UDP server's Connect as its connection limit.
        /// </summary>
        protected const int MAX_CONNECTIONS = 4096;
        /// <summary>
        /// Caps how many clients one link-dead scan visits, so a long client list is walked in
        /// slices over several scans.
        /// </summary>
        private const int LINKDEADPROCESSCOUNT = 20;

        #endregion Constants

        #region Instance Fields

        private ILogger _logger;
        /// <summary>
        /// Counts timer passes; incremented at the start of each PacketTimerProcess.
        /// </summary>
        private int _timeslogged = 0;

        /// <summary>
        /// Volatile because the timer thread sets it and the send task clears it in its finally
        /// block.
        /// </summary>
        private volatile bool _isSending = false;

        private IUdpNetServer _udpServer = null;
        private string _udpIpAddress = string.Empty;
        private int _udpPort = 0;

        private ITcpNetServer _tcpNetServer = null;
        private string _tcpIpAddress = string.Empty;
        private int _tcpPort = 0;

        /// <summary>
        /// Session id to Client; a Client holds at most one TCP and one UDP channel.
        /// </summary>
        private Dictionary<int, Client> _clients = new Dictionary<int, Client>();

        private INetChannelFactory _netChannelFactory;

        /// <summary>
        /// Holds pending add-connection challenges; TryRemove in the response handler makes each
        /// challenge usable once.
        /// </summary>
        private ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        #region Lookups

        /// <summary>
        /// Key is the channel's end point string, or its ChannelID when the end point is null;
        /// value is the session id. Used to find the channel for packets that carry no session id
        /// yet and to map TCP disconnects to sessions.
        /// </summary>
        private Dictionary<string, int> _channelEPLookup = new Dictionary<string, int>();
        private object _channelSync = new object();

        /// <summary>
        /// Handed to the TCP server's Connect; replaced only by a positive timeout argument.
        /// </summary>
        private int _timeout = 5;
        
        #region Name lookup

        /// <summary>
        /// Channel name to session id; filled from ChannelName changes, and stale entries are
        /// removed lazily by GetClientByName.
        /// </summary>
        private Dictionary<string, int> _clientNameLookup = new Dictionary<string, int>();
        private object _nameSync = new object();

        #endregion Name lookup

        #endregion Lookups

        #region Message Queues

        /// <summary>
        /// Incoming packets waiting for ReadPacket; enqueue and dequeue happen under _packetSync.
        /// </summary>
        private Queue<Packet> _packetQueue = new Queue<Packet>();
        /// <summary>
        /// Logout notices produced by ReportLoggedOut; a ConcurrentQueue, so no extra lock is
        /// taken.
        /// </summary>
        private ConcurrentQueue<ServerMessage> _messageQueue = new ConcurrentQueue<ServerMessage>();
        private object _packetSync = new object();

        /// <summary>
        /// Timer passes per second; the pass interval in milliseconds is derived from it in the
        /// Start methods.
        /// </summary>
        private int _frameRate = 300;
        private int _packetTimerInterval = 0;
        private Timer _packetProcessTimer;
        // Held while Stop disposes the packet timer or a pass re-arms it.
        private object _timerSync = new object();

        #endregion Message Queues

        #region Other

        private string _serverName = string.Empty;
        /// <summary>
        /// Write-only; StartTcp and StartUdp throw when it is null or whitespace.
        /// </summary>
        internal string ServerName
		{
			set { _serverName = value; }
		}

        private bool _bypassLogin = false;
        public bool BypassLogin
        {
            get { return _bypassLogin; }
            set { _bypassLogin = value; }
        }

        /// <summary>
        /// In whole seconds; used both as the minimum gap between link-dead scans and as how long
        /// without received data marks a client link-dead.
        /// </summary>
        private int _linkDeadTimeout = 10;

        #region Link dead
        /// <summary>
        /// Session id to the link-dead record holding when the client went silent; an entry leaves
        /// once data arrives again or after 30 seconds.
        /// </summary>
        private Dictionary<int, LinkdeadClient> _linkDeadList = new Dictionary<int, LinkdeadClient>();
        private object _linkDeadSync = new object();

        /// <summary>
        /// Position in the key list where the next scan continues, so successive scans rotate
        /// through all clients.
        /// </summary>
        private int _linkDeadLastPos = 0;
        /// <summary>
        /// Starts at zero, so the first pass always runs a scan.
        /// </summary>
        private long _lastLinkDeadCheck = 0;

        #endregion Link Dead

        #endregion Other

        #endregion Instance Fields

        #region Constructor

        /// <summary>
        /// Only stores the injected servers, factory and logger (the logger bound under the name
        /// "Logger"); nothing listens until StartTcp or StartUdp.
        /// </summary>
        public ServerTransceiver(ITcpNetServer tcpServer, IUdpNetServer udpServer, INetChannelFactory netChannelFactory, [Named("Logger")] ILogger logger)
        {
            _logger = logger;

            _tcpNetServer = tcpServer;
            _udpServer = udpServer;
            _netChannelFactory = netChannelFactory;
        }

        #endregion Constructor

        #region Start/Stop

        /// <summary>
        /// Frame rate and interval are updated before the ServerName check, so they change even
        /// when the call throws. Both Start methods share one timer and each pass reads both
        /// servers, so calling StartTcp then StartUdp still leaves a single timer serving both.
        /// </summary>
        public void StartTcp(string serverIp, int port, int timeout, int frameRate)
        {
            if (frameRate > 0) _frameRate = frameRate;
            // Milliseconds per pass, rounded with halves away from zero: 300 gives 1000/300 =
            // 3.33, so 3; 60 gives 16.67, so 17; 2000 gives 0.5, so 1.
            _packetTimerInterval = Convert.ToInt32(System.Math.Round(((1D / _frameRate) * 1000D), MidpointRounding.AwayFromZero));

            if (string.IsNullOrWhiteSpace(_serverName))
                throw new Exception("ServerName was not set in Server Transceiver.  ServerName is required for this object.");

            if (timeout > 0) _timeout = timeout;
            
            _tcpIpAddress = serverIp;
            _tcpPort = port;

            // Stops and disposes any earlier timer so only one timer keeps driving passes.
            if (_packetProcessTimer != null)
            {
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _packetProcessTimer.Dispose();
            }

            _tcpNetServer.Connect(serverIp, port, _timeout, _logger);

            // Due time only and an infinite period, so it fires once; each pass re-arms it in its
            // finally block, so passes never overlap.
            _packetProcessTimer = new Timer(PacketTimerProcess, null, _packetTimerInterval, Timeout.Infinite);
        }

        public void StartUdp(string serverIp, int port, int timeout, int frameRate)
        {
            if (frameRate > 0) _frameRate = frameRate;
            _packetTimerInterval = Convert.ToInt32(System.Math.Round(((1D / _frameRate) * 1000D), MidpointRounding.AwayFromZero));

            if (string.IsNullOrWhiteSpace(_serverName))
                throw new Exception("ServerName was not set in Server Transceiver.  ServerName is required for this object.");

            if (timeout > 0) _timeout = timeout;
            _udpIpAddress = serverIp;
            _udpPort = port;

            if (_packetProcessTimer != null)
            {
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _packetProcessTimer.Dispose();
            }

            // Passes the server name and MAX_CONNECTIONS to the UDP server along with the address
            // and port.
            _udpServer.Connect(_serverName, serverIp, port, MAX_CONNECTIONS);
            _logger.Info("UDP Server started on port " + port);

            _packetProcessTimer = new Timer(PacketTimerProcess, null, _packetTimerInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Shuts UDP down only when its status is Running, disconnects TCP, then disposes and nulls
        /// the timer under _timerSync so a pass already running finds null and does not re-arm.
        /// Clients, lookups and queues are left as they are.
        /// </summary>
        public void Stop()
        {
            if (_udpServer != null)
            {
                if (_udpServer.Status == Lidgren.Network.NetPeerStatus.Running)
                {
                    _udpServer.Shutdown("The server is shutting down.");
                }
            }
            if (_tcpNetServer != null)
            {
                _tcpNetServer.Disconnect();
            }
            lock (_timerSync)
            {
                if (_packetProcessTimer != null)
                {
                    _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _packetProcessTimer.Dispose();
                    _packetProcessTimer = null;
                }
            }
        }

        #endregion Start/Stop

        #region Channel/Client Methods

        /// <summary>
        /// Returns null for an unknown session id; takes no lock.
        /// </summary>
        public Client GetClient(int sessionId)
        {
            Client client = null;

            if (_clients.ContainsKey(sessionId))
            {
                client = _clients[sessionId];
            }

            return client;
        }

        /// <summary>
        /// Returns the channel of the requested kind, which is null when the session is unknown or
        /// has no channel of that kind.
        /// </summary>
        public INetChannel GetChannel(int sessionId, bool isUdp)
        {
            INetChannel channel = null;

            if (_clients.ContainsKey(sessionId))
            {
                if (isUdp)
                    channel = _clients[sessionId].UdpChannel;
                else
                    channel = _clients[sessionId].TcpChannel;
            }

            return channel;
        }

        #region Channel removal

        /// <summary>
        /// Under _channelSync, disconnects each present channel with the reason, drops its end
        /// point or channel id entry, then removes the session; an unknown id does nothing. Name
        /// lookup entries are left for GetClientByName to clear.
        /// </summary>
        public void RemoveClient(int sessionId, string reason) 
        {
            lock (_channelSync)
            {
                if (_clients.ContainsKey(sessionId))
                {
                    if (_clients[sessionId].TcpChannel != null) 
                    {
                        _clients[sessionId].TcpChannel.Disconnect(reason);
                        RemoveIPLookUp(_clients[sessionId].TcpChannel);
                    }
                    if (_clients[sessionId].UdpChannel != null) 
                    {
                        _clients[sessionId].UdpChannel.Disconnect(reason);
                        RemoveIPLookUp(_clients[sessionId].UdpChannel);
                    }
                    _clients.Remove(sessionId);
                }
            }
        }

        /// <summary>
        /// Takes _nameSync then _channelSync, the same order as AddChannelNameLookup, so the two
        /// cannot deadlock. A name whose session is gone is removed and null is returned.
        /// </summary>
        public Client GetClientByName(string name)
        {
            Client client = null;

            lock (_nameSync)
            {
                if (_clientNameLookup.ContainsKey(name))
                {
                    lock (_channelSync)
                    {
                        if (_clients.ContainsKey(_clientNameLookup[name]))
                        {
                            client = _clients[_clientNameLookup[name]];
                        }
                        else
                        {
                            _clientNameLookup.Remove(name);
                        }
                    }
                }
            }

            return client;
        }

        /// <summary>
        /// Same result as RemoveClient; the ContainsKey check only skips the call for unknown
        /// sessions.
        /// </summary>
        public void DisconnectClient(int sessionId, string reason)
        {
            if (_clients.ContainsKey(sessionId))
            {
                RemoveClient(sessionId, reason);
            }
        }

        /// <summary>
        /// Picks the key the same way OnConnect stored it; removing a key that is absent does
        /// nothing.
        /// </summary>
        private void RemoveIPLookUp(INetChannel channel)
        {
            if (channel.EndPoint == null)
                _channelEPLookup.Remove(channel.ChannelID);
            else
                _channelEPLookup.Remove(channel.EndPoint.ToString());
        }

        #endregion Channel removal

        #endregion Channel/Client Methods

        #region Packet/Message Handling

        /// <summary>
        /// Runs on a task thread; _isSending, set before the task starts, keeps the timer from
        /// starting a second send while this one is still blocked on a dead client.
        /// </summary>
        private void SendMessages()
        {
            try
            {
                // A copy, since the timer thread adds and removes clients meanwhile.
                List<Client> clients;
                lock (_channelSync)
                {
                    clients = _clients.Values.ToList();
                }
                // Each channel's Send runs outside _channelSync, so a send blocked on a dead
                // client does not hold up session changes on the timer thread.
                foreach (Client c in clients)
                {
                    if (c.TcpChannel != null)
                        c.TcpChannel.Send();
                    if (c.UdpChannel != null)
                        c.UdpChannel.Send();
                }
            }
            finally
            {
                _isSending = false;
            }
        }

        /// <summary>
        /// Returns packets first in, first out, one per call, and null when the queue is empty.
        /// </summary>
        public Packet ReadPacket()
        {
            Packet recv = null;
            if (_packetQueue.Count > 0)
            {
                lock (_packetSync)
                {
                    recv = _packetQueue.Dequeue();
                }
            }

            return recv;
        }

        /// <summary>
        /// Returns null when no logout notice is waiting.
        /// </summary>
        public ServerMessage ReadMessage()
        {
            ServerMessage message;
            if (_messageQueue.TryDequeue(out message))
                return message;
            else
                return null;
        }

        #endregion Packet/Message Handling

        #region Statistics

        /// <summary>
        /// Builds a single statistics group. Average Processing Time is the mean over channels with
        /// a positive average: channels at 4 and 6 plus one at 0 give (4 + 6) / 2 = 5, and it is 0
        /// when no channel has a value. UDP state reads "None" while not connected, and missing UDP
        /// statistics show "0" received.
        /// </summary>
        public ReadOnlyCollection<StatisticGroup> GetStatistics()
        {
            List<StatisticGroup> groups = new List<StatisticGroup>();
            StatisticGroup group = new StatisticGroup("Server Transceiver", 2);

            group.AddStatistic("Server Name", _serverName);
            group.AddStatistic("ByPassing Login", _bypassLogin ? "True" : "False");

            group.AddStatistic("Client Count", _clients.Count.ToString());

            group.AddStatistic("Linkdead Count", _linkDeadList.Count.ToString());
            group.AddStatistic("Incoming Packets in Queue", _packetQueue.Count.ToString());
            double avg = 0;
            long cnt = 0;
            foreach (Client c in _clients.Values)
            {
                if (c.UdpChannel != null)
                {
                    if (c.UdpChannel.AverageProcessingTime > 0)
                    {
                        ++cnt;
                        avg += c.UdpChannel.AverageProcessingTime;
                    }
                }
                if (c.TcpChannel != null)
                {
                    if (c.TcpChannel.AverageProcessingTime > 0)
                    {
                        ++cnt;
                        avg += c.TcpChannel.AverageProcessingTime;
                    }
                }
            }
            if (cnt > 0) avg /= cnt;
            group.AddStatistic("Average Processing Time", avg.ToString());
            group.AddStatistic("TCP Connection", _tcpNetServer.IsConnected ? "True" : "False");
            group.AddStatistic("TCP Connection State", _tcpNetServer.NetStatus.ToString());
            group.AddStatistic("TCP Server IP", _tcpIpAddress);
            group.AddStatistic("TCP Server Port", _tcpPort.ToString());
            group.AddStatistic("TCP Packets Received", _tcpNetServer.PacketsReceived.ToString());
            group.AddStatistic("TCP Outgoing Messages in Queue", _tcpNetServer.MessageQueueCount.ToString());
            group.AddStatistic("UDP Connection", _udpServer.IsConnected ? "True" : "False");
            group.AddStatistic("UDP Connection State", _udpServer.IsConnected == false ? "None" : _udpServer.Status.ToString());
            group.AddStatistic("UDP Server IP", _udpIpAddress);
            group.AddStatistic("UDP Server Port", _udpPort.ToString());
            Lidgren.Network.NetPeerStatistics udpStats = _udpServer.Statistics;
            group.AddStatistic("UDP Packets Received", udpStats == null ? "0" : udpStats.ReceivedMessages.ToString());
            group.AddStatistic("UDP Outgoing Messages in Queue", _udpServer.MessageQueueCount.ToString());
            groups.Add(group);

            return groups.AsReadOnly();
        }

        #endregion Statistics

        #region Link Dead

        /// <summary>
        /// Dead when the whole seconds since the last receive reach _linkDeadTimeout; division
        /// truncates, so with 10, 9.9 seconds gives 9 (alive) and 10.2 gives 10 (dead). An unknown
        /// session yields 0 and so always counts as dead. LastReceivedTime is compared with
        /// DateTime.Now.Ticks.
        /// </summary>
        private bool IsLinkDead(int sessionId)
        {
            bool linkDead = true;

            long lastReceived = GetLastReceived(sessionId);
            if ((DateTime.Now.Ticks - lastReceived) / TimeSpan.TicksPerSecond < _linkDeadTimeout)
                linkDead = false;

            return linkDead;
        }

        /// <summary>
        /// Latest receive time across both channels; a missing channel or session contributes 0.
        /// </summary>
        private long GetLastReceived(int sessionId)
        {
            long tcpReceive = 0;
            long udpReceive = 0;

            if (_clients.ContainsKey(sessionId))
            {
                lock (_channelSync)
                {
                    if (_clients[sessionId].TcpChannel != null)
                        tcpReceive = _clients[sessionId].TcpChannel.LastReceivedTime;
                    if (_clients[sessionId].UdpChannel != null)
                        udpReceive = _clients[sessionId].UdpChannel.LastReceivedTime;
                }
            }

            return System.Math.Max(tcpReceive, udpReceive);
        }

        #endregion Link Dead
        
        #region Packet Timer Handling

        private void PacketTimerProcess(object sender)
        {
            try
            {
                _timeslogged++;
                // Halts the timer for the length of the pass; the finally block sets the next due
                // time.
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);

                #region UDP message processing
                // Receiving runs before the link-dead scan and before sending, so sessions created
                // and packets queued in this pass are already present for both.
                ProcessUDPMessage();
                #endregion UDP messages

                #region TCP message processing
                ProcessTCPMessage();
                #endregion TCP messages

                #region Link dead processing
                ProcessLinkDead();
                #endregion

                // outgoing message processing
                if (!_isSending)
                {
                    // When a send task is still running, packets queued in this pass wait for a
                    // later pass's task.
                    _isSending = true;
                    // Some actions (the ones on the Send message) are blocking. 
                    // If a client dies these can block for several seconds causing 
                    // the server to go unresponsive.  Use a task thread for sending messages
                    // so the receive process doesn't get blocked. 
                    Task t = new Task(() => SendMessages());
                    t.Start();
                }
            }
            catch (Exception exp)
            {
                // The exception ends this pass's remaining steps; the finally block still
                // schedules the next pass.
                _logger.Error("ServerConnector.PacketTimerProcess", exp);
            }
            finally
            {
                // Re-arm even after an exception so one bad packet cannot stop all network
                // processing; after Stop there is no timer.
                lock (_timerSync)
                {
                    if (_packetProcessTimer != null)
                        _packetProcessTimer.Change(_packetTimerInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Drains every UDP message available now. Data goes to HandlePacket keyed by the remote
        /// end point string, connection approval creates a session through OnConnect, log messages
        /// go to the logger, and other types are ignored. Each message is disposed after handling.
        /// </summary>
        private void ProcessUDPMessage()
        {
            if (_udpServer == null) return;
            if (_udpServer.IsConnected == false) return;
            INetMessage message;
            while ((message = _udpServer.ReadMessage()) != null)
            {
                switch (message.MessageType)
                {
                    case NetMessageType.Data:
                        // The end point string is the same key OnConnect stores in
                        // _channelEPLookup, so packets from clients without a session id can be
                        // matched.
                        HandlePacket(message.SenderConnection.RemoteEndpoint.ToString(), message.ReadBytes(message.LengthBytes), true);
                        break;
                    case NetMessageType.Debug:
                    case NetMessageType.VerboseDebug:
                        _logger.Debug(message.ReadString());
                        break;
                    case NetMessageType.Warning:
                        _logger.Warn(message.ReadString());
                        break;
                    case NetMessageType.Error:
                        _logger.Error(message.ReadString());
                        break;
                    case NetMessageType.ConnectionApproval:
                        OnConnect(message.SenderConnection, true);
                        break;
                    case NetMessageType.StatusChanged:
                        // Status changes are ignored, so in this class a silent UDP client is
                        // removed only through the link-dead scan.
                        break;
                }

                message.Dispose();
            }

        }

        /// <summary>
        /// Drains every TCP message available now through HandleIMMessage, disposing each
        /// afterwards.
        /// </summary>
        private void ProcessTCPMessage()
        {
            if (_tcpNetServer == null) return;
            if (_tcpNetServer.IsConnected == false) return;
            INetMessage message;
            while ((message = _tcpNetServer.ReadMessage()) != null)
            {
                HandleIMMessage(message);
                message.Dispose();
            }
        }

        /// <summary>
        /// The sender key is the remote end point string, or the connection id when there is none,
        /// matching the key rule in OnConnect. Without a sender connection the key stays empty and
        /// data cannot be matched to a channel by end point.
        /// </summary>
        private void HandleIMMessage(INetMessage im)
        {
            string sender = string.Empty;

            if (im.SenderConnection != null)
            {
                if (im.SenderConnection.RemoteEndpoint == null)
                    sender = im.SenderConnection.ConnectionID;
                else
                    sender = im.SenderConnection.RemoteEndpoint.ToString();
            }

            switch (im.MessageType)
            {
                case NetMessageType.Data:
                    HandlePacket(sender, im.ReadBytes(im.LengthBytes), false);
                    break;
                case NetMessageType.Debug:
                    _logger.Debug(im.ReadString());
                    break;
                case NetMessageType.Info:
                    _logger.Info(im.ReadString());
                    break;
                case NetMessageType.Warning:
                    _logger.Warn(im.ReadString());
                    break;
                case NetMessageType.Error:
                    _logger.Error(im.ReadString());
                    break;
                case NetMessageType.Connect:
                    OnConnect(im.SenderConnection, false);
                    break;
                case NetMessageType.Disconnect:
                    // Minus one means the key is no longer mapped, so no logout is reported.
                    int sessionId = GetSessionIDFromEndPoint(sender);
                    if (sessionId > -1)
                        ReportLoggedOut(sessionId, string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Reads the session id from the buffer and finds the channel by id or, for id 0, by the
        /// sender key. It builds a Packet with the channel's token, rejects session-less packets
        /// through CheckPacket, and fills a zero SourceID with the channel's session. A packet is
        /// acted on only when it came from that channel's own end point or channel id; otherwise it
        /// is dropped without a log. System packets for tokens, added connections and keep-alives
        /// are handled here, OpLoginParams is dropped, and everything else is queued for
        /// ReadPacket.
        /// </summary>
        private void HandlePacket(string sender, byte[] buffer, bool isUdp)
        {
            INetChannel channel = null;
            Packet packet = null;

            try
            {
                int sourceId = NetworkUtility.GetSourceID(buffer);

                channel = GetChannelForPacketHandling(sourceId, sender, isUdp);

                if (channel != null)
                {
                    packet = new Packet(buffer, channel.Token);
                    packet.ReceivedTime = Lidgren.Network.NetTime.Now;
                    packet.IsUDP = isUdp;

                    if (!CheckPacket(packet, sender))
                        return;

                    if (packet.SourceID == 0)
                    {
                        packet.SourceID = channel.SessionId;
                    }

                    // Stops a packet that carries some session's id but arrives from a different
                    // address or connection from acting on that session.
                    if ((channel.EndPoint != null && (channel.EndPoint.ToString() == sender)) ||
                        (!string.IsNullOrEmpty(channel.ChannelID) && (channel.ChannelID == sender)))
                    {
                        if (packet.MessageClass == (byte)PacketClass.ClassSystem)
                        {
                            switch ((SystemOps)packet.MessageType)
                            {
                                case SystemOps.OpTokenRequest:
                                    HandleTokenRequest(channel);
                                    break;
                                case SystemOps.OpAddServerConnectionRequest:
                                    HandleAddServerConnectionRequest(packet, channel);
                                    break;
                                case SystemOps.OpAddServerConnectChallengeResponse:
                                    HandleAddServerConnectionChallengeResponse(packet, channel);
                                    break;
                                case SystemOps.OpKeepAlive:
                                    // Replies with a keep-alive at once through a fresh
                                    // LinkdeadClient; nothing is added to _linkDeadList. If the
                                    // session is already gone the indexer throws and the outer
                                    // catch logs it.
                                    Client c = _clients[channel.SessionId];
                                    long stamp = DateTime.Now.Ticks;
                                    LinkdeadClient ldc = new LinkdeadClient(stamp, c);
                                    ldc.SendKeepAliveMessage();
                                    break;
                                // Login parameters are consumed here and not queued.
                                case SystemOps.OpLoginParams:
                                    break;
                                case SystemOps.OpLoginRequest:
                                case SystemOps.OpAddServerConnectChallenge:
                                default:
                                    if (packet != null)
                                    {
                                        lock (_packetSync)
                                        {
                                            _packetQueue.Enqueue(packet);
                                        }
                                    }
                                    break;
                            }

                        }
                        else
                        {
                            if (packet != null)
                            {
                                lock (_packetSync)
                                {
                                    _packetQueue.Enqueue(packet);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // do nothing, connection is closed, client is not even connected
                    string msg = string.Format("Got a packet from invalid client id or ip: client id = {0}, ip = {1}",
                                                 sourceId, sender);
                    _logger.Error(msg);
                }
                
            }
            catch (Exception exp)
            {
                // Any failure, for example a buffer GetSourceID cannot read, is logged and the
                // packet is dropped.
                _logger.Error("RecvFromCallback", exp);
            }
        }

        /// <summary>
        /// Rejects a packet with SourceID 0 when it is application class, or system class other
        /// than OpTokenRequest and OpLoginParams. So a token request with id 0 passes, an
        /// application packet with id 0 fails, and any packet with a non-zero id passes.
        /// </summary>
        private bool CheckPacket(Packet packet, string sender)
        {
            if (packet.SourceID == 0 && (packet.MessageClass == (byte)PacketClass.ClassApplication || 
                (packet.MessageClass == (byte)PacketClass.ClassSystem && (packet.MessageType != (short)SystemOps.OpTokenRequest && 
                packet.MessageType != (short)SystemOps.OpLoginParams))))
            {
                // reject this packet as it should have been filtered by earlier code
                string msg = string.Format("Client does not have a session id! Client info: ip = {0},  code = {1:x2}",
                                                    sender, packet.MessageType);
                _logger.Error(msg);
                return false;
            }
            
            return true;
        }
        #endregion Packet Timer Handling

        #region Channel Handshaking

        /// <summary>
        /// Gives the channel a new 8-character token and sends it back in OpTokenResponse with
        /// RequiresLogin false, so it can go out before login. The channel moves to LoginRequest,
        /// and later packets from it are built with this token.
        /// </summary>
        private void HandleTokenRequest(INetChannel channel)
        {
            float now = (float)Lidgren.Network.NetTime.Now;
            channel.Token = NetworkUtility.GenerateRandomSaltString(8);

            Packet noSalt = new Packet("", (byte)PacketClass.ClassSystem,
                      (short)SystemOps.OpTokenResponse, now,
                      Lidgren.Network.NetDeliveryMethod.ReliableUnordered);

            noSalt.Payload = channel.Token;
            noSalt.TargetID = channel.SessionId;
            noSalt.RequiresLogin = false;

            channel.State = ChannelState.LoginRequest;
            channel.AddPacket(noSalt);
        }

        /// <summary>
        /// The payload is the session to join. The requester's kind picks the slot to fill (a UDP
        /// requester fills the UDP slot) and the other kind must already be LoggedIn. It is denied
        /// when the session is missing, the other channel is not logged in, or the slot is
        /// LoggedIn, Authenticating, LoginRequest or PostConnect. Otherwise a 64-character salt is
        /// sent and the expected answer is cached; a repeated request replaces the earlier
        /// challenge.
        /// </summary>
        private void HandleAddServerConnectionRequest(Packet packet, INetChannel channel)
        {
            int desiredSessionId = (int)packet.Payload;
            Client clientDesiredSession = GetClient(desiredSessionId);
            if (clientDesiredSession == null)
            {
                string msg = "Requested session not found.";
                SendAddServerConnectionDenied(channel, msg);
                _logger.Warn(msg + " Channel Session ID: " + channel.SessionId);
                return;
            }

            INetChannel addChannel = channel.IsUDPChannel ? clientDesiredSession.UdpChannel : clientDesiredSession.TcpChannel;
            INetChannel loginChannel = channel.IsUDPChannel ? clientDesiredSession.TcpChannel : clientDesiredSession.UdpChannel;

            _logger.Info("Add Server Connection Request from Client with Session: " + channel.SessionId + " to add connection to Session: " + desiredSessionId);
            if (loginChannel == null || loginChannel.State != ChannelState.LoggedIn)
            {
                string msg = "Must be logged in to add a connecton.";
                SendAddServerConnectionDenied(channel, msg);
                _logger.Warn(msg + " Channel Session ID: " + channel.SessionId);
                return;
            }
            else if (addChannel != null && (addChannel.State == ChannelState.LoggedIn || addChannel.State == ChannelState.Authenticating ||
                                           addChannel.State == ChannelState.LoginRequest || addChannel.State == ChannelState.PostConnect))
            {
                string msg = "Channel already exists for this client.";
                SendAddServerConnectionDenied(channel, msg);
                _logger.Warn(msg + " Channel Session ID: " + channel.SessionId);
                return;
            }

            // Only a client that knows the logged-in channel's token can compute the hash of it
            // with this salt.
            string random = NetworkUtility.GenerateRandomSaltString(64);
            string result = NetworkUtility.OneWayHash(loginChannel.Token, random);
            string cacheKey = AddConnectionChallengeKey + channel.SessionId;
            _cache[cacheKey] = new AddConnectionChallenge(desiredSessionId, channel.SessionId, result);
            Packet create = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpAddServerConnectChallenge, Lidgren.Network.NetDeliveryMethod.ReliableOrdered, true);
            create.Payload = random;
            channel.AddPacket(create);
        }

        /// <summary>
        /// The challenge is removed before checking, so a wrong answer also uses it up and a new
        /// request is needed. The payload string must equal the cached hash exactly.
        /// </summary>
        private void HandleAddServerConnectionChallengeResponse(Packet packet, INetChannel channel)
        {
            string cacheKey = AddConnectionChallengeKey + channel.SessionId;

            object value = null;
            if (!_cache.TryRemove(cacheKey, out value))
            {
                string msg = "Challenge result not found.";
                SendAddServerConnectionDenied(channel, msg);
                return;
            }

            AddConnectionChallenge cacheValue = value as AddConnectionChallenge;
            string challengeResult = (string)packet.Payload;
            if (cacheValue == null || challengeResult != cacheValue.ChallengeResult)
            {
                string msg = "Challenge result incorrect.";
                SendAddServerConnectionDenied(channel, msg);
                return;
            }

            // Checked again because the desired session may have been removed between request and
            // response.
            Client clientDesiredSession = GetClient(cacheValue.DesiredSessionId);
            if (clientDesiredSession == null)
            {
                string msg = "Requested session not found.";
                SendAddServerConnectionDenied(channel, msg);
                return;
            }
            lock (_channelSync)
            {
                // The new channel's temporary session is dropped without disconnecting it, since
                // the channel moves to the desired client. Its end point key now maps to that
                // client.
                _clients.Remove(cacheValue.CurrentSessionId);
                _channelEPLookup[channel.EndPoint == null ? channel.ChannelID : channel.EndPoint.ToString()] = cacheValue.DesiredSessionId;
            }
            // Marked LoggedIn without its own login, since answering the challenge stood in for
            // one.
            channel.State = ChannelState.LoggedIn;
            clientDesiredSession.AssignChannel(channel);

            Packet create = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpAddServerConnectSuccess, Lidgren.Network.NetDeliveryMethod.ReliableOrdered, true);
            channel.AddPacket(create);
            _logger.Info("Add Server Connection Request from Client with Session: " + channel.SessionId + " was successful.");
        }

        /// <summary>
        /// Queues an OpAddServerConnectFailed packet carrying the reason, then disconnects the
        /// channel and removes its session, so every denial ends the requesting connection.
        /// </summary>
        private void SendAddServerConnectionDenied(INetChannel channel, string message)
        {
            Packet create = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)SystemOps.OpAddServerConnectFailed, Lidgren.Network.NetDeliveryMethod.ReliableOrdered, true);
            create.Payload = message;
            channel.AddPacket(create);
            channel.Disconnect(message);
            RemoveClient(channel.SessionId, message);
            _logger.Warn(message + "Channel with session id: " + channel.SessionId);
        }

        #endregion Channel Handshaking

        #region Support Methods

        /// <summary>
        /// Session id 0 means the client has no id yet, so the sender key is looked up instead; any
        /// error there, such as a key whose session is already gone, is swallowed and null
        /// returned. Otherwise the session is looked up directly. The result is the channel
        /// matching the transport and is null when the client lacks one of that kind.
        /// </summary>
        private INetChannel GetChannelForPacketHandling(int sourceId, string sender, bool isUdp)
        {
            INetChannel channel = null;

            if (sourceId == 0)
            {
                // should be login request, check ip table
                try
                {
                    lock (_channelSync)
                    {
                        if (_channelEPLookup.ContainsKey(sender))
                        {
                            Client c = _clients[_channelEPLookup[sender]];
                            channel = isUdp ? c.UdpChannel : c.TcpChannel;
                        }
                    }
                }
                catch (System.Exception)
                {
                    // ignore errors
                }
            }
            else
            {
                lock (_channelSync)
                {
                    if (_clients.ContainsKey(sourceId))
                    {
                        Client c = _clients[sourceId];
                        channel = isUdp ? c.UdpChannel : c.TcpChannel;
                    }
                }
            }

            return channel;
        }

        /// <summary>
        /// Approves the connection, wraps it in a channel from the factory and gives it a new
        /// session id; every new TCP or UDP connection gets its own session until the
        /// add-connection handshake merges it. Dictionary.Add throws on a duplicate session id or
        /// key, and the exception reaches the catch in PacketTimerProcess.
        /// </summary>
        private void OnConnect(INetConnection connection, bool isUdp)
        {
            connection.Approve();
            INetChannel channel = _netChannelFactory.CreateChannel(connection, _logger);
            int id = GetNewSessionID();

            lock (_channelSync)
            {
                channel.AssignSessionId(id);
                Client client = new Client(channel, id);
                _clients.Add(id, client);
                if (channel.EndPoint == null)
                    _channelEPLookup.Add(channel.ChannelID, id);
                else
                    _channelEPLookup.Add(channel.EndPoint.ToString(), id);
            }

            // Name changes on the channel feed _clientNameLookup through channel_PropertyChanged.
            channel.PropertyChanged += new PropertyChangedDelegate(channel_PropertyChanged);
            string msg = (isUdp ? "UDP" : "TCP") + " Client connecting: IP ";
            msg += channel.EndPoint;
            _logger.Info(msg);
        }

        /// <summary>
        /// Scans only when more than _linkDeadTimeout whole seconds have passed since the last
        /// scan. The scan walks a snapshot of the keys from _linkDeadLastPos, wrapping to the
        /// start: with 50 clients one scan visits 21 keys at positions 0 to 20 and the next begins
        /// at 21. Clients with a LoggedOut channel are collected as lost; others that went silent
        /// are marked and recorded with their start time. The Contains checks keep a client seen
        /// twice in one scan from being added twice.
        /// </summary>
        private void ProcessLinkDead()
        {
            List<int> lost = new List<int>();
            if ((DateTime.Now.Ticks - _lastLinkDeadCheck) / TimeSpan.TicksPerSecond > _linkDeadTimeout)
            {
                List<int> keys = new List<int>(_clients.Keys);

                if (_clients.Count > 0)
                {
                    int count = _clients.Count;
                    if (count > LINKDEADPROCESSCOUNT)
                        count = LINKDEADPROCESSCOUNT;

                    for (int i = 0; i <= count; i++)
                    {
                        if (_linkDeadLastPos > _clients.Count - 1)
                        {
                            _linkDeadLastPos = 0;
                        }

                        int key = keys[_linkDeadLastPos++];
                        Client c = _clients[key];
                        if ((c.TcpChannel != null && c.TcpChannel.State == ChannelState.LoggedOut) ||
                            (c.UdpChannel != null && c.UdpChannel.State == ChannelState.LoggedOut))
                        {
                            if (!lost.Contains(c.SessionId))
                            {
                                lost.Add(c.SessionId);
                            }
                            continue;
                        }

                        if (IsLinkDead(key))
                        {
                            if (!_linkDeadList.ContainsKey(c.SessionId))
                            {
                                c.IsLinkDead = true;
                                _logger.Error("Client " + c.UserName + " is linkdead.");
                                lock (_linkDeadSync)
                                {
                                    LinkdeadClient ldc = new LinkdeadClient(DateTime.Now.Ticks, c);
                                    _linkDeadList.Add(c.SessionId, ldc);
                                }
                            }
                        }

                        if (_clients.Count < LINKDEADPROCESSCOUNT && _linkDeadLastPos > _clients.Count)
                        {
                            break;
                        }
                    }
                }

                _lastLinkDeadCheck = DateTime.Now.Ticks;

                List<int> lostNames = new List<int>();

                // A client receiving again is cleared; one silent for more than 15 seconds gets a
                // single keep-alive; one silent for more than 30 seconds is dropped from the list
                // and its session removed.
                foreach (LinkdeadClient c in _linkDeadList.Values)
                {
                    if (!IsLinkDead(c.Client.SessionId))
                    {
                        c.Client.IsLinkDead = false;
                        lostNames.Add(c.Client.SessionId);
                        continue;
                    }

                    if ((DateTime.Now.Ticks - c.LinkdeadStart) > (TimeSpan.TicksPerSecond * 15) && !c.KeepAliveMessageSent)
                    {
                        c.SendKeepAliveMessage();
                    }
                    // A logged-out client is left to be removed and reported below.
                    if ((DateTime.Now.Ticks - c.LinkdeadStart) > (TimeSpan.TicksPerSecond * 30))
                    {
                        lostNames.Add(c.Client.SessionId);
                        if (!lost.Contains(c.Client.SessionId))
                            RemoveClient(c.Client.SessionId, "Client " + c.Client.SessionId + " is linkdead");
                    }
                }

                // Entries are removed after the loop because changing a dictionary while
                // enumerating it throws.
                foreach (int sessionId in lostNames)
                {
                    _linkDeadList.Remove(sessionId);
                }
            }

            // Runs every pass but lost is filled only by a scan; each report removes the session
            // and queues a logout notice.
            foreach (int sessionId in lost)
            {
                ReportLoggedOut(sessionId, "Linkdead");
            }
        }

        /// <summary>
        /// Removes the session and queues a 32412 logout message with its client info for the game.
        /// </summary>
        private void ReportLoggedOut(int sessionId, string reason)
        {
            Client c = GetClient(sessionId);
            // Client info is read before RemoveClient, since GetClient returns null once the
            // session is gone.
            ClientInfo cInfo = new ClientInfo(c.UserName, c.SessionId, c.AccountId, c.ApplicationDomainId);
            RemoveClient(sessionId, reason);
            _logger.Info("Client was disconnected. SessionID: " + sessionId);
            ServerMessage msg = new ServerMessage((float)Lidgren.Network.NetTime.Now, (byte)PacketClass.ClassSystem, (short)SystemOps.OpLogoutResponse, cInfo);
            _messageQueue.Enqueue(msg);
        }

        /// <summary>
        /// When a channel gets a name, the name is mapped to its session; a name already in use
        /// keeps its first session, and a name whose session is gone is mapped anew.
        /// </summary>
        void channel_PropertyChanged(object sender, PropertyChangedArgs args)
        {
            INetChannel channel = sender as INetChannel;
            // Only the ChannelName property updates the lookup; other property changes are
            // ignored.
            if (args.PropertyName == "ChannelName")
            {
                AddChannelNameLookup(channel.SessionId, args.PropertyValue.ToString());
            }
        }

        /// <summary>
        /// Lock order matches GetClientByName. With "X" mapped to session 5 and session 9 taking
        /// the name, the map keeps 5 while 5 exists and switches to 9 once 5 has been removed.
        /// </summary>
        private void AddChannelNameLookup(int sessionId, string name)
        {
            lock (_nameSync)
            {
                lock (_channelSync)
                {
                    if (!_clientNameLookup.ContainsKey(name) || !_clients.ContainsKey(_clientNameLookup[name]))
                    {
                        _clientNameLookup[name] = sessionId;
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when the key is not mapped.
        /// </summary>
        private int GetSessionIDFromEndPoint(string endPoint)
        {
            int id = -1;

            if (_channelEPLookup.ContainsKey(endPoint))
                id = _channelEPLookup[endPoint];

            return id;
        }

        /// <summary>
        /// Uniqueness rests on NetworkUtility; a repeated id makes the Add in OnConnect throw.
        /// </summary>
        private int GetNewSessionID()
        {
            return NetworkUtility.GetSessionId();
        }

        #endregion Support Methods

        #region Caching Class

        /// <summary>
        /// Pending challenge record: the session to join, the requester's temporary session to drop
        /// on success, and the expected hash. The values are set only in the constructor.
        /// </summary>
        private class AddConnectionChallenge
        {
            private int _desiredSessionId = 0;
            public int DesiredSessionId
            {
                get
                {
                    return _desiredSessionId;
                }
            }

            private int _currentSessionId = 0;
            public int CurrentSessionId
            {
                get
                {
                    return _currentSessionId;
                }
            }

            private string _challengeResult;
            public string ChallengeResult
            {
                get
                {
                    return _challengeResult;
                }
            }

            internal AddConnectionChallenge(int desiredSessionId, int currentSessionId, string challengeResult)
            {
                _desiredSessionId = desiredSessionId;
                _currentSessionId = currentSessionId;
                _challengeResult = challengeResult;
            }
        }

        #endregion Caching Class
    }
}
