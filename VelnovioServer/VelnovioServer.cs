/*
 * Runs a login and gateway server: it starts a TCP and a UDP transceiver, owns a set of
 * application domains keyed by a short id, and pumps traffic between them on a one-shot timer.
 * Each tick drains incoming packets, checks login packets, then either answers a packet directly
 * or queues it to its target domain. It then forwards transceiver-level disconnect messages and
 * turns every domain's outgoing messages into packets on the target client's channel, moving that
 * channel through its login states on the way. StartServer must run before ticks can start, and
 * StopServer halts them. The stop flag and the timer are shared between callers and timer ticks
 * under one lock.
 */
using Ninject;
using Velnovio.Network;
using Velnovio.Logging;
using System.Configuration;
using Velnovio.Server.DataStructures;
using Velnovio.Server.Network;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System;
using System.Text;
using Lidgren.Network;

namespace Velnovio.Server
{
    /// <summary>
    /// Gateway that owns the transceiver, the application domains and the list of advertised app
    /// servers.
    /// </summary>
    public class VelnovioServer : IDisposable
    {
        /// <summary>
        /// Used as the name of the transceiver and of the login domain with id 0.
        /// </summary>
        private const string ServerName = "VelnovioServer";

        /// <summary>
        /// Key for the channel cache built during one tick. It identifies a channel by session id
        /// plus transport, because a client can hold both a TCP and a UDP channel.
        /// </summary>
        private class ChannelListKey : IComparable<ChannelListKey>
        {
            public int SessionId { get { return _sessionId; } set { _sessionId = value; } }

            public bool IsUdp { get { return _isUdp; } set { _isUdp = value; } }

            private int _sessionId = 0;
            private bool _isUdp = false;

            internal ChannelListKey(int sessionId, bool isUdp)
            {
                _sessionId = sessionId;
                _isUdp = isUdp;
            }

            /// <summary>
            /// Returns true only for another ChannelListKey with the same session id and the same
            /// transport flag; null or any other type gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is ChannelListKey)
                {
                    ChannelListKey key = (ChannelListKey)obj;
                    if (key.SessionId == this.SessionId && key.IsUdp == this.IsUdp)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Orders by session id first, then puts TCP before UDP. For example, (5, TCP) against
            /// (5, UDP) falls to the last branch and returns -1, and (7, any) against (5, any)
            /// returns 1.
            /// </summary>
            public int CompareTo(ChannelListKey other)
            {
                if (this.Equals(other))
                {
                    return 0;
                }
                else if (this.SessionId > other.SessionId)
                {
                    return 1;
                }
                else if (this.SessionId < other.SessionId)
                {
                    return -1;
                }
                else if (this.IsUdp && !other.IsUdp)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
        }

        private ILogger _logger;
        /// <summary>
        /// Set by StopServer and cleared by StartServer. Each tick reads it before re-arming the
        /// timer, and Dispose reads it to decide whether a stop is still needed.
        /// </summary>
        private bool _stopped = false;
        // Held while the packet timer is disposed or re-armed, so a tick never re-arms a disposed
        // timer.
        private object _timerLock = new object();
        /// <summary>
        /// Used when the FrameRate app setting is absent or not an integer. It is passed to both
        /// transports and also sets the tick interval.
        /// </summary>
        private int _frameRate = 300;
        /// <summary>
        /// Milliseconds between the end of one tick and the start of the next; recomputed in
        /// StartServer.
        /// </summary>
        private int _packetTimerInterval = 10;
        /// <summary>
        /// One-shot timer; each tick re-arms it, so ticks never overlap.
        /// </summary>
        private Timer _packetProcessTimer;
        private IServerTransceiver _serverTransceiver = null;
        /// <summary>
        /// Stored by StartServer so that AddApplicationDomain can advertise this endpoint. Before
        /// the first start these hold an empty host and port 0.
        /// </summary>
        private string _host = string.Empty;
        private int _tcpPort = 0;
        private int _udpPort = 0;
        /// <summary>
        /// Sent whole as the payload of app server list responses and printed by GetStatistics.
        /// </summary>
        private AppServerList _appServerList = new AppServerList();
        /// <summary>
        /// Domain 0 is the login domain created by StartServer; other ids come from
        /// AddApplicationDomain.
        /// </summary>
        private ConcurrentDictionary<short, IApplicationDomain> _applicationDomains = new ConcurrentDictionary<short, IApplicationDomain>();
        private IServerTransceiverFactory _serverTransceiverFactory;

        /// <summary>
        /// Builds its own logger and transceiver factory.
        /// </summary>
        public VelnovioServer()
        {
            _logger = new Logger();
            _serverTransceiverFactory = new ServerTransceiverFactory();
        }

        /// <summary>
        /// Takes an injected factory and logger; the Ninject Named attribute selects the logger
        /// binding named "Logger".
        /// </summary>
        internal VelnovioServer(IServerTransceiverFactory serverTransceiverFactory, [Named("Logger")]ILogger logger)
        {
            _logger = logger;
            _serverTransceiverFactory = serverTransceiverFactory;
        }

        /// <summary>
        /// Start the server
        /// </summary>
        /// <param name="serverHost">The host on which the server will be listening</param>
        /// <param name="tcpPort">The TCP port on which the server will be listening</param>
        /// <param name="udpPort">The UDP port on which the server will be listening</param>
        public void StartServer(string serverHost, int tcpPort, int udpPort)
        {
            _host = serverHost;
            _tcpPort = tcpPort;
            _udpPort = udpPort;

            // Entries with no host get this start's ports. Domains added before the first start
            // register with an empty host and port 0, so this loop gives them the ports (but not
            // the host).
            foreach (AppServer server in _appServerList.AppServerCollection)
            {
                if (string.IsNullOrEmpty(server.Host))
                {
                    server.TcpPort = tcpPort;
                    server.UdpPort = udpPort;
                }
            }

            // A missing, empty or non-numeric setting leaves the current frame rate unchanged.
            string frameRateString = ConfigurationManager.AppSettings["FrameRate"];
            if (!string.IsNullOrEmpty(frameRateString))
            {
                int frameRate = 0;
                if (Int32.TryParse(frameRateString, out frameRate))
                {
                    _frameRate = frameRate;
                }
            }

            // create an app domain directed at the login server
            if (!_applicationDomains.ContainsKey(0))
            {
                // Created only when absent. StopServer clears all domains, so each restart builds
                // a fresh login domain here.
                IApplicationDomain appDomain = new ApplicationDomain(0, ServerName, _logger,SimulationStorageType.Quadtree);
                _applicationDomains.AddOrUpdate(0, appDomain, (key, oldValue) => appDomain);
            }

            // calculate the timer interval; this determines how quick responses to incoming packets will be processed
            _packetTimerInterval = Convert.ToInt32(System.Math.Round((1.0 / _frameRate) * 1000.0, MidpointRounding.AwayFromZero));

            // Each start creates a new transceiver, replacing any earlier one.
            _serverTransceiver = _serverTransceiverFactory.CreateServerTransceiver(ServerName);

            // start the transceiver
            _serverTransceiver.StartTcp(serverHost, tcpPort, 0, _frameRate);
            _serverTransceiver.StartUdp(serverHost, udpPort, 0, _frameRate);

            // start the appDomains
            foreach (ApplicationDomain appDomain in _applicationDomains.Values)
            {
                appDomain.Start();
            }

            // finally start the timer; after StopServer the old one is disposed already
            if (!_stopped && _packetProcessTimer != null)
            {
                // A timer from an earlier start with no stop in between would otherwise keep
                // ticking alongside the new one.
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _packetProcessTimer.Dispose();
            }

            _stopped = false;
            // The first tick fires after one interval. The Infinite period makes the timer fire
            // once, so only the re-arm in PacketTimerProcess keeps the loop going.
            _packetProcessTimer = new Timer(PacketTimerProcess, null, _packetTimerInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public void StopServer()
        {
            // Setting the flag and disposing the timer under the same lock that ticks use to
            // re-arm means no tick can re-arm the timer after this point.
            lock (_timerLock)
            {
                _stopped = true;
                if (_packetProcessTimer != null)
                {
                    _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _packetProcessTimer.Dispose();
                }
            }

            // Domains stop before the transceiver, and are then removed. Any domain added with
            // AddApplicationDomain has to be added again after a restart; the app server list is
            // kept.
            foreach (ApplicationDomain appDomain in _applicationDomains.Values)
            {
                appDomain.Stop();
            }

            if (_serverTransceiver != null)
                _serverTransceiver.Stop();
            _applicationDomains.Clear();
        }

        /// <summary>
        /// Gets the network stats
        /// </summary>
        /// <returns>A list of statistic groups containing data traffic statistics</returns>
        public StatisticList GetStatistics()
        {
            // Always holds the app server group; transceiver groups are appended only once a
            // transceiver exists.
            StatisticList retVal = new StatisticList();
            StatisticGroup agsGroup = new StatisticGroup("Login Server Statistics", 7);
            StringBuilder sb = new StringBuilder();
            foreach (AppServer server in _appServerList.AppServerCollection)
            {
                sb.Append(server.ToString());
                sb.Append("\n");
            }
            // Each app server's text appears on its own line in a single statistic.
            agsGroup.AddStatistic("Application Gateway Server Stats", sb.ToString());
            retVal.AddStatisticGroup(agsGroup);
            ReadOnlyCollection<StatisticGroup> statGroups = null;              

            // get transceiver stats
            if (_serverTransceiver != null)
            {
                statGroups = _serverTransceiver.GetStatistics();
                foreach (StatisticGroup statGroup in statGroups)
                {
                    // The groups returned by the transceiver are renamed in place with a "Client "
                    // prefix before being added.
                    statGroup.Name = "Client " + statGroup.Name;
                    retVal.AddStatisticGroup(statGroup);
                }
            }

            return retVal;
        }

        /// <summary>
        /// An existing id is returned as is, and the given name and storage type are ignored. A new
        /// id gets an AppServer entry with the current host and ports, then a domain. The new
        /// domain is not started here; StartServer starts the domains present when it runs.
        /// </summary>
        public IApplicationDomain AddApplicationDomain(short applicationDomainId, string name, SimulationStorageType simulationStorageType)
        {
            // 1. check if exist
            if (_applicationDomains.ContainsKey(applicationDomainId))
            {
                return _applicationDomains[applicationDomainId];
            }

            // 2. add it to AppServerList
            AppServer newAppServer = new AppServer(_host, _tcpPort, _udpPort, name, name, applicationDomainId);
            _appServerList.AddAppServer(newAppServer);

            // 3. create an appDomain
            IApplicationDomain appDomain = new ApplicationDomain(applicationDomainId, name, _logger,simulationStorageType);
            _applicationDomains.AddOrUpdate(applicationDomainId, appDomain, (key, oldValue) => appDomain);

            return appDomain;
        }

        /// <summary>
        /// Returns null for an unknown id, so callers must check the result.
        /// </summary>
        public IApplicationDomain GetApplicationDomain(short applicationDomainId)
        {
            if (_applicationDomains.ContainsKey(applicationDomainId))
            {
                return _applicationDomains[applicationDomainId];
            }

            return null;
        }

        /// <summary>
        /// This method is run when the packet timer goes off. It handles all the packets coming in from and
        /// going out to the server. In this method, the server checks for incoming messages from transceiver
        /// then sends it to the appropriate app domain. Then it runs through all app domains and takes all outgoing 
        /// messages to check if there are messages to the clients
        /// </summary>
        private void PacketTimerProcess(object sender)
        {
            // Any exception ends the rest of this tick and is logged. The finally block still
            // re-arms the timer, so one bad packet does not stop processing.
            try
            {
                // Phase one drains every packet the transceiver has queued.
                Packet incomingPacket = _serverTransceiver.ReadPacket();

                while (incomingPacket != null)
                {
                    // A client login request is checked against channel state and name collisions
                    // first. If rejected, the packet is dropped with no reply beyond what
                    // CheckLogin does.
                    if (incomingPacket.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN && incomingPacket.MessageType == (short)LoginServerMessages.MT_LOGIN_CLIENT_RESPONSE_LOGIN_MESSAGE)
                    {
                        if (!CheckLogin(incomingPacket))
                        {
                            incomingPacket = _serverTransceiver.ReadPacket();
                            continue;
                        }
                    }

                    // A client's answer to the server login response is accepted only while its
                    // channel is InProcess.
                    if (incomingPacket.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN && incomingPacket.MessageType == (short)LoginServerMessages.MT_LOGIN_CLIENT_LOGIN_RESPONSE_MESSAGE)
                    {
                        if (!CheckLoginResponse(incomingPacket))
                        {
                            incomingPacket = _serverTransceiver.ReadPacket();
                            continue;
                        }
                    }

                    Client remoteClient = _serverTransceiver.GetClient(incomingPacket.SourceID) as Client;
                    // A client removed since its packet came in has no channel, so its packet is dropped.
                    INetChannel channel = remoteClient == null ? null : incomingPacket.IsUDP ? remoteClient.UdpChannel : remoteClient.TcpChannel;

                    if (channel != null)
                    {
                        // Until the channel is LoggedIn, only the two login message types and the
                        // two server-info request types pass. Only MessageType is compared here,
                        // not MessageClass. Any other packet gets a MustBeLoggedIn error reply and
                        // is not routed.
                        if (channel.State != ChannelState.LoggedIn &&
                                (incomingPacket.MessageType != (short)LoginServerMessages.MT_LOGIN_CLIENT_LOGIN_RESPONSE_MESSAGE
                                && incomingPacket.MessageType != (short)LoginServerMessages.MT_LOGIN_CLIENT_RESPONSE_LOGIN_MESSAGE
                                && incomingPacket.MessageType != (short)LoginServerMessages.MT_LOGIN_SERVER_INFO_REQUEST
                                && incomingPacket.MessageType != (short)LoginServerMessages.MT_LOGIN_SERVER_INFO_REQUEST_SERVER_BUSY))
                        {
                            Packet responsePacket = channel.CreatePacket((byte)LoginServerMessages.MC_LOGIN_LOGIN, (short)LoginServerMessages.MT_LOGIN_CLIENT_ERROR_RESPONSE, NetDeliveryMethod.ReliableUnordered, false);
                            responsePacket.Payload = ErrorMessageConstants.MustBeLoggedIn;
                            channel.AddPacket(responsePacket);
                            _logger.Warn(channel.ToString() + " " + ErrorMessageConstants.MustBeLoggedIn);
                        }
                        else if ((incomingPacket.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN && incomingPacket.MessageType == (short)VelnovioServerMessages.MT_APP_SERVER_LIST_REQUEST))
                        {
                            // The app server list request is answered here, not by a domain.
                            // Source id 0 marks the reply as coming from the server itself, and it
                            // is addressed back to the requester.
                            Packet appServerListPacket = channel.CreatePacket((byte)LoginServerMessages.MC_LOGIN_LOGIN, (short)VelnovioServerMessages.MT_APP_SERVER_LIST_RESPONSE, NetDeliveryMethod.ReliableUnordered, false);
                            appServerListPacket.Payload = _appServerList;
                            appServerListPacket.SourceID = 0;
                            appServerListPacket.TargetID = incomingPacket.SourceID;
                            channel.AddPacket(appServerListPacket);
                        }
                        else
                        {
                            // Every other packet, including accepted login packets, is queued to
                            // the domain named in the packet. A packet for an unknown domain id is
                            // dropped without a reply.
                            ServerMessage serverMessage = new ServerMessage(incomingPacket, remoteClient);
                            if (_applicationDomains.ContainsKey(incomingPacket.ApplicationDomainId))
                                _applicationDomains[incomingPacket.ApplicationDomainId].AddInternalMessage(serverMessage);
                        }
                    }

                    incomingPacket = _serverTransceiver.ReadPacket();
                }

                // Phase two drains transceiver-level messages. Only login-class disconnects are
                // handled; they go to the client's domain when its id is above 0, so the login
                // domain is not told.
                ServerMessage newServerMessage = _serverTransceiver.ReadMessage();
                while (newServerMessage != null)
                {

                    if (newServerMessage.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN)
                    {
                        switch (newServerMessage.MessageType)
                        {
                            case (short)LoginServerMessages.MT_LOGIN_CLIENT_DISCONNECT:
                                {
                                    ClientInfo clientSession = newServerMessage.ClientInfo as ClientInfo;

                                    if (clientSession.ApplicationDomainId > 0)
                                    {
                                        IApplicationDomain appDomain = GetApplicationDomain(clientSession.ApplicationDomainId);
                                        appDomain.AddInternalMessage(newServerMessage);
                                    }
                                    break;
                                }
                        }
                    }

                    newServerMessage = _serverTransceiver.ReadMessage();
                }

                // now listen to all the application domain messages to be sent out
                ConcurrentDictionary<ChannelListKey, INetChannel> channels = new ConcurrentDictionary<ChannelListKey, INetChannel>();
                foreach (IApplicationDomain appDomain in _applicationDomains.Values)
                {
                    // Each domain's outgoing queue is drained completely before the next domain is
                    // read.
                    newServerMessage = (appDomain as ApplicationDomain).GetOutgoingMessage();
                    while (newServerMessage != null)
                    {
                        ChannelListKey channelListKey = new ChannelListKey(newServerMessage.TargetId, newServerMessage.UseUdp);
                        INetChannel channel = GetChannel(channelListKey, channels);

                        // if channel is not null
                        if (channel != null)
                        {
                            // A message for a channel that is logging out is not sent; instead,
                            // the client is removed from the sending domain.
                            if (channel.State == ChannelState.LoggingOut)
                            {
                                // remove client
                                appDomain.RemoveClient(channel.SessionId); 
                            }
                            else
                            {
                                // The server login response moves the channel to InProcess, which
                                // CheckLoginResponse requires. The login success message below
                                // moves it to LoggedIn, which lifts the filter in phase one. Both
                                // states are set before the packet is queued.
                                if (newServerMessage.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN && newServerMessage.MessageType == (short)LoginServerMessages.MT_LOGIN_SERVER_LOGIN_RESPONSE)
                                    channel.State = ChannelState.InProcess;

                                // The packet carries the sending domain's id and the channel's
                                // token.
                                Packet packet = newServerMessage.GetAsPacket(appDomain.ApplicationDomainId, channel.Token);
                                packet.SourceID = newServerMessage.SourceId;
                                packet.TargetID = newServerMessage.TargetId;

                                if (packet.MessageClass == (byte)LoginServerMessages.MC_LOGIN_LOGIN && packet.MessageType == (short)LoginServerMessages.MT_LOGIN_SERVER_LOGIN_SUCCESS)
                                    channel.State = ChannelState.LoggedIn;
                                    
                                channel.AddPacket(packet);
                            }                            
                        }

                        newServerMessage = (appDomain as ApplicationDomain).GetOutgoingMessage();
                    }
                }

                channels.Clear();
                channels = null;
            }
            catch (Exception ex)
            {
                _logger.Error("PacketTimerProcess", ex);
            }
            finally
            {
                // The timer is re-armed under the lock only while not stopped. A tick that ends
                // during or after StopServer therefore never touches the disposed timer.
                lock (_timerLock)
                {
                    if (!_stopped && _packetProcessTimer != null)
                        _packetProcessTimer.Change(_packetTimerInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Finds the channel for a message target: the cache first, then the transceiver for the
        /// requested transport, then both again for the other transport. It returns null when
        /// neither transport has a channel. For example, a UDP message to session 12 before UDP is
        /// established misses (12, UDP), finds the TCP channel under (12, TCP), and caches it under
        /// that flipped key.
        /// </summary>
        private INetChannel GetChannel(ChannelListKey channelListKey, ConcurrentDictionary<ChannelListKey, INetChannel> channels)
        {
            INetChannel channel = null;
            if (channels.ContainsKey(channelListKey))
            {
                channel = channels[channelListKey];
            }
            else
            {
                // then we need to find the channel in the transceiver
                channel = _serverTransceiver.GetChannel(channelListKey.SessionId, channelListKey.IsUdp);
                if (channel != null)
                {
                    channels.AddOrUpdate(channelListKey, channel, (myKey, oldValue) => channel);
                }
                else
                {
                    // try the alternative, using the udp flag in the newServerMessage going out might change,
                    // especially when the client is first connecting via UDP since a UDP connection shows
                    // up as a TCP connection until a UDP packet from the client comes in (when UDP connection
                    // established
                    channelListKey.IsUdp = !channelListKey.IsUdp;
                    if (channels.ContainsKey(channelListKey))
                    {
                        channel = channels[channelListKey];
                    }
                    else
                    {
                        channel = _serverTransceiver.GetChannel(channelListKey.SessionId, channelListKey.IsUdp);
                        if (channel != null)
                        {
                            channels.AddOrUpdate(channelListKey, channel, (myKey, oldValue) => channel);
                        }
                    }
                }
            }

            return channel;
        }

        /// <summary>
        /// Treats the payload as the client's name. The channel must exist and be in LoginRequest.
        /// If a different session already holds the name, a link-dead holder is removed so the new
        /// session can take the name. A live holder keeps it, and the new session is disconnected
        /// and removed. If there is no holder, or the holder is this same session, the name is
        /// simply assigned. Returning true lets the packet continue to its domain.
        /// </summary>
        private bool CheckLogin(Packet loginPacket)
        {
            INetChannel channel = _serverTransceiver.GetChannel(loginPacket.SourceID, loginPacket.IsUDP);
            string errorMessage = string.Empty;
            string clientName = (string)loginPacket.Payload;

            if (channel == null)
            {
                errorMessage = "Client with SessionID " + loginPacket.SourceID + " does not exist!.";
                _logger.Error(errorMessage);
                return false;
            }

            if (channel.State != ChannelState.LoginRequest)
            {
                errorMessage = "Client  " + clientName + " has wrong state for logging in! state=" + channel.State;
                _logger.Warn(errorMessage);
                return false;
            }

            // check to see if any other client has the same name last in name table
            Client lastClient = _serverTransceiver.GetClientByName(clientName) as Client;
            if (lastClient != null && lastClient.SessionId != channel.SessionId)
            {
                // This client is already present.
                // Is he linkdead?
                if (lastClient.IsLinkDead)
                {
                    _serverTransceiver.RemoveClient(lastClient.SessionId, "Relogging in");
                    // Allow us to link up with him.
                    channel.ChannelName = clientName;
                    return true;
                }

                // This client is already playing
                errorMessage = "Client  " + clientName + " is already connected!";
                channel.Disconnect(errorMessage);
                _serverTransceiver.RemoveClient(channel.SessionId, errorMessage);
                _logger.Warn(errorMessage);
                return false;
            }

            // this name is unique
            channel.ChannelName = clientName;
            return true;
        }

        /// <summary>
        /// Requires the InProcess state, which is set when a domain's login response went out. A
        /// wrong state disconnects and removes the client. A missing channel is only logged, and in
        /// both cases the packet is dropped.
        /// </summary>
        private bool CheckLoginResponse(Packet loginResponsePacket)
        {
            INetChannel channel = _serverTransceiver.GetChannel(loginResponsePacket.SourceID, loginResponsePacket.IsUDP);
            string errorMessage = string.Empty;

            if (channel == null)
            {
                errorMessage = "Client with SessionID " + loginResponsePacket.SourceID + " does not exist in model.";
                _logger.Error(errorMessage);
                return false;
            }

            string clientName = channel.ChannelName;

            if (channel.State != ChannelState.InProcess)
            {
                errorMessage = "Client  " + clientName + " has wrong state for logging in! state=" + channel.State;
                channel.Disconnect(errorMessage);
                _serverTransceiver.RemoveClient(channel.SessionId, errorMessage);
                _logger.Warn(errorMessage);
                return false;
            }

            return true;
        }

        #region IDisposable Implementation

        /// <summary>
        /// Standard dispose pattern; the finalizer is suppressed because Dispose(true) has already
        /// done the work.
        /// </summary>
        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the server when it was not already stopped. This includes a server that was never
        /// started, since StopServer tolerates a null timer and a null transceiver.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_stopped)
                    StopServer();
            }
        }

        #endregion
    }
}
