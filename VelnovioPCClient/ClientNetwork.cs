/*
 * Keeps a client connection to the server through an IClientTransceiver created in the
 * constructor, and turns incoming packets into ClientNetMessage objects that callers poll with
 * ReadMessage. Start connects TCP and arms a one-shot timer. Each tick updates the transceiver,
 * drains its packets, handles system control packets itself and queues everything else; the
 * control handling stops on errors, opens UDP, records the joined application domain and hides
 * disconnects during a server switch. The Send methods put packets on the TCP or UDP channel.
 * _timerSync is shared by Stop, SwitchServer and the tick, so a tick does not re-arm a timer that
 * Stop has disposed.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;
using Lidgren.Network;
using Velnovio.Logging;
using Velnovio.Network;
using Velnovio.Client.Network;

namespace Velnovio.PC.Client
{
    /// <summary>
    /// Picks the Lidgren delivery method in SendUDP: Reliable maps to ReliableOrdered, Unreliable
    /// to Unreliable.
    /// </summary>
    public enum NetTransportType
    { 
        Reliable,
        Unreliable
    }


    public abstract class ClientNetwork
    {
        #region Constants
        /// <summary>
        /// Name handed to the transceiver factory in Initialize.
        /// </summary>
        const string ServerName = "VelnovioServer";
        #endregion


        #region Private Members
        private ILogger _logger;

        /// <summary>
        /// One-shot timer: it is created with no period, and each tick re-arms it when it finishes,
        /// so a new tick waits until the previous one is done.
        /// </summary>
        private Timer _packetProcessTimer;

        // Held while Stop disposes the packet timer, a tick stops, updates or re-arms it, or
        // SwitchServer reads the new connection.
        private object _timerSync = new object();

        private IClientTransceiverFactory _clientTransceiverFactory;

        //This is the queue that will hold the messages received from the server
        private ConcurrentQueue<ClientNetMessage> _incomingMessageQueue = new ConcurrentQueue<ClientNetMessage>();

        /// <summary>
        /// Default 100; Start only replaces it with rates above 100, so the tick interval is at
        /// most 10 ms.
        /// </summary>
        private int _frameRate = 100;

        /// <summary>
        /// Milliseconds between ticks; Start always recomputes it from _frameRate, so the 50 here
        /// only holds before Start.
        /// </summary>
        private int _packetTimerInterval = 50;

        /// <summary>
        /// Host and ports are kept from Start; the UDP port is only used later, when the tick
        /// handles JoinPendUDPGroup.
        /// </summary>
        private string _host = string.Empty;

        private int _tcpPort = 0;

        private int _udpPort = 0;

        /// <summary>
        /// Set by SendApplicationDomainRequest and written onto both channels when
        /// ApplicationDomainJoined arrives; it stays 0 if no request was sent.
        /// </summary>
        private short _applicationDomainId = 0;

        /// <summary>
        /// Server time seen by the previous Update call.
        /// </summary>
        private float _lastUpdated = 0f;

        private IClientTransceiver _clientTransceiver = null;

        /// <summary>
        /// Lets the code know whether or not a server switch is in process.
        /// </summary>
        private bool _isSwitchingServer = false;

        /// <summary>
        /// Difference in server time between the last two Update calls; 0 until Update runs.
        /// </summary>
        private float _elapsedTime = 0f;
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets and sets the client transceiver.  In this way, you can create a fake client transceiver for unit testing.
        /// If you do that you need to make sure you call the Start for it.
        /// </summary>
        public IClientTransceiver ClientTransceiver
        {
            get { return _clientTransceiver; }
            // Replaces the transceiver the factory made in the constructor; every later call uses
            // whichever one is set here.
            set { _clientTransceiver = value; }
        }

        public float ElapsedTime
        {
            get { return _elapsedTime; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes a new instance of the ClientNetwork class.
        /// </summary>
        /// <param name="clientTransceiverFactory">The factory used to create the IClientTransceiver.</param>
        /// <param name="logger">The logger.</param>
        public ClientNetwork(IClientTransceiverFactory clientTransceiverFactory, ILogger logger)
        {
            _clientTransceiverFactory = clientTransceiverFactory;
            _logger = logger;
            // Creates the transceiver now, so Login, Start and the Send methods have one to use
            // right after construction.
            Initialize();
        }

        /// <summary>
        /// Performs logon and sends the server the credentials for the user.
        /// </summary>
        /// <param name="userName">The username.</param>
        /// <param name="password">The password</param>
        public virtual void Login(string userName, string password)
        {
            // Only hands the credentials on. The outcome arrives later through the queue:
            // SessionAuthenticated shows up as a JoinPendUDPGroup message, and LoginFailed as an
            // error message.
            _clientTransceiver.Login(userName, password, false);
        }
        
        /// <summary>
        /// Non-blocking: it returns the oldest queued message, or null when the queue is empty, so
        /// callers loop until null.
        /// </summary>
        public ClientNetMessage ReadMessage()
        {
            ClientNetMessage message = null;
            if (_incomingMessageQueue.TryDequeue(out message))
                return message;
            return null;
        }
        
        /// <summary>
        /// Uses the UDP channel's clock only while that channel is connected; otherwise it uses
        /// TCP, which must then exist.
        /// </summary>
        public float GetServerTime()
        {
            if ((_clientTransceiver.UdpChannel != null) && (_clientTransceiver.UdpChannel.State == ChannelState.Connected))
                return _clientTransceiver.UdpChannel.GetServerTime();
            return _clientTransceiver.TcpChannel.GetServerTime();
        }

        public virtual void SwitchServer(string host, int port, short applicationDomainId, string newAppName)
        {
            // Set for the switch so that the disconnect it triggers is not reported; a later
            // disconnect is.
            _isSwitchingServer = true;
            _clientTransceiver.AppName = newAppName;
            // Passes the current TCP token so the new server can take over the session. Under the
            // timer lock, so that a tick does not read the token answer the switch waits for.
            lock (_timerSync)
                _clientTransceiver.SwitchServer(host, port, applicationDomainId, _clientTransceiver.TcpChannel.Token, true, false);
            _isSwitchingServer = false;
        }

        /// <summary>
        /// Sends a request to the server that will cause it to return a list of application domains.
        /// </summary>
        public virtual void SendApplicationDomainListRequest()
        {
            // Falls back to UDP when there is no TCP channel, so at least one channel must exist.
            INetChannel channel = _clientTransceiver.TcpChannel;
            if (channel == null)
                channel = _clientTransceiver.UdpChannel;
            // Sent reliable and ordered with no payload; the tick turns any
            // AppDomainInformationList packet into an AppServerList message.
            Packet velnovioPacket = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)VelnovioServerMessages.MT_APP_SERVER_LIST_REQUEST, NetDeliveryMethod.ReliableOrdered, false);
            channel.AddPacket(velnovioPacket);
        }

        /// <summary>
        /// Sends a request to the server to connect us to the server that will host the application specified.
        /// </summary>
        /// <param name="applicationDomainId">The application domain identifier.</param>
        public virtual void SendApplicationDomainRequest(short applicationDomainId)
        {
            // Stored so the ApplicationDomainJoined handler can stamp both channels with it; a
            // second request made before the join replaces it.
            _applicationDomainId = applicationDomainId;
            INetChannel channel = _clientTransceiver.TcpChannel;
            if (channel == null)
                channel = _clientTransceiver.UdpChannel;
            // The domain id travels as the payload, sent reliable and ordered.
            Packet velnovioPacket = channel.CreatePacket((byte)PacketClass.ClassSystem, 32424, NetDeliveryMethod.ReliableOrdered, false);
            velnovioPacket.Payload = applicationDomainId;
            channel.AddPacket(velnovioPacket);
        }

        /// <summary>
        /// Only TCP is opened here; UDP is opened later, from the tick. On TCP failure this throws
        /// with the transceiver's error text, before any timer exists.
        /// </summary>
        public void Start(string host, int tcpPort, int udpPort, int timeout, int frameRate)
        {
            // Rates at or below 100 are ignored and the previous value is kept, which is 100 by
            // default.
            if (frameRate > 100)
            {
                _frameRate = frameRate;
            }
            // Interval in ms, rounded half away from zero: 100 gives 10; 120 gives 8.333, so 8;
            // 150 gives 6.667, so 7.
            _packetTimerInterval = Convert.ToInt32(Math.Round(((1.0 / _frameRate) * 1000.0), MidpointRounding.AwayFromZero));

            _host = host;
            _tcpPort = tcpPort;
            _udpPort = udpPort;

            bool success = _clientTransceiver.StartTcp(host, tcpPort, timeout);
            if (!success)
            {
                //This will show up on the screen in the client
                throw new Exception(_clientTransceiver.ErrMessage);
            }

            // A repeated Start replaces the old timer, so two timers do not run side by side.
            if (_packetProcessTimer != null)
            {
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _packetProcessTimer.Dispose();
            }
            // Fires once after one interval; PacketTimerProcess re-arms it at the end of each
            // tick.
            _packetProcessTimer = new Timer(new TimerCallback(PacketTimerProcess), null, _packetTimerInterval, Timeout.Infinite);
        }

        public void Stop()
        {
            _clientTransceiver.Stop();
            // Start makes a new timer.
            lock (_timerSync)
            {
                // A tick that is already past its null check finishes its drain, then finds the
                // timer null and does not re-arm.
                if (_packetProcessTimer != null) _packetProcessTimer.Dispose();
                _packetProcessTimer = null;
            }
        }

        /// <summary>
        /// Stores in ElapsedTime the server time that has passed since the last call. Unlike
        /// GetServerTime, it picks UDP whenever that channel exists, connected or not.
        /// </summary>
        public void Update()
        {
            //See how much time has passed since our last tick
            float currentTime = 0f;
            if (_clientTransceiver.UdpChannel != null)
            {
                currentTime = _clientTransceiver.UdpChannel.GetServerTime();
            }
            else
            {
                currentTime = _clientTransceiver.TcpChannel.GetServerTime();
            }
            // The first call compares against 0, so ElapsedTime then equals the full server time;
            // after that, readings of 12.50 and then 12.53 give 0.03.
            _elapsedTime = currentTime - _lastUpdated;
            _lastUpdated = currentTime;

            
        }

        public void SendTCP(bool isCustom, short messageType, object payload)
        {
            // isCustom selects the application class, otherwise the system class; the UDP overload
            // maps it the same way.
            SendTCP(isCustom ? (byte)PacketClass.ClassApplication : (byte)PacketClass.ClassSystem, messageType, payload);
        }
        public void SendTCP(byte messageClass, short messageType, object payload)
        {
            // Always reliable and ordered on the TCP channel, which must exist; a null payload
            // leaves the packet's own default in place.
            Packet packet = _clientTransceiver.TcpChannel.CreatePacket(messageClass, messageType, NetDeliveryMethod.ReliableOrdered, false);
            if (payload!=null)
                packet.Payload = payload;
            _clientTransceiver.TcpChannel.AddPacket(packet);
        }

        public void SendUDP(bool isCustom, short messageType, object payload, NetTransportType transportType)
        {
            SendUDP(isCustom ? (byte)PacketClass.ClassApplication : (byte)PacketClass.ClassSystem, messageType, payload, transportType);
        }

        public void SendUDP(byte messageClass, short messageType, object payload, NetTransportType transportType)
        {
            // Reliable is sent ordered as well; only Unreliable drops those guarantees.
            NetDeliveryMethod method = NetDeliveryMethod.ReliableOrdered;
            if (transportType == NetTransportType.Unreliable)
                method = NetDeliveryMethod.Unreliable;
            // The UDP channel is started from the tick when JoinPendUDPGroup arrives, so this is
            // used after that point.
            Packet packet = _clientTransceiver.UdpChannel.CreatePacket(messageClass, messageType, method, false);

            if (payload != null)
                packet.Payload = payload;

            _clientTransceiver.UdpChannel.AddPacket(packet);
        }

        /// <summary>
        /// Reads TCP's session id, falling back to UDP when there is no TCP channel.
        /// </summary>
        public int SessionId { get { return _clientTransceiver.TcpChannel == null ? _clientTransceiver.UdpChannel.SessionId : _clientTransceiver.TcpChannel.SessionId; } }

        /// <summary>
        /// A snapshot: the timer thread may add messages right after it is read.
        /// </summary>
        public int MessageCount { get { return _incomingMessageQueue.Count; } }

        #endregion



        #region Private Methods
        /// <summary>
        /// Creates the client transceiver used to communicate with the server.
        /// </summary>
        private void Initialize()
        {
            _clientTransceiver = _clientTransceiverFactory.CreateClientTransceiver(ClientNetwork.ServerName, "");
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread.
        /// </summary>
        private void PacketTimerProcess(object sender)
        {
            //Stop the timer, unless Stop has disposed it
            lock (_timerSync)
            {
                // Stop has disposed the timer and set it to null, so nothing is done, not even the
                // transceiver update.
                if (_packetProcessTimer == null) return;
                // Disarmed for the length of the tick, so a slow drain does not start another tick
                // alongside it.
                _packetProcessTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The update also runs under the lock, so it does not overlap the transceiver call
                // in SwitchServer.
                _clientTransceiver.Update();
            }

            long startTicks = DateTime.Now.Ticks;

            //Process all of the network packets that have accumulated.
            Packet packet = null;
            // Loops until ReadPacket returns null, handling packets in the order it returns them.
            while (_clientTransceiver != null && (packet = _clientTransceiver.ReadPacket()) != null)
            {
                // Logging is wrapped, so a failure while building the text, such as GetServerTime
                // with no channel, is only printed and does not stop the drain.
                try
                {
                    _logger.Debug("Received Packet in ClientNetwork.  ELapsed Time From Server: " + (GetServerTime() - packet.SentTime).ToString() + " Packet Contents: " + packet.ToString());
                }
                catch (Exception x)
                {
                    Debug.Print(x.Message);
                }

                //Velnovio network message
                if (packet.MessageClass == (byte)PacketClass.ClassSystem)
                {
                    switch (packet.MessageType)
                    {

                        // Fatal errors: the transceiver is stopped and the payload text is queued
                        // under the same type. The tick still re-arms the timer.
                        case (short)MessageTypes32.UnableToJoinApplication:
                        case (short)MessageTypes32.UnableToReconnectToServer:
                        case (short)MessageTypes32.UnableToReestablishSessionState:
                        case (short)MessageTypes32.LoginFailed:
                        case (short)MessageTypes32.MessageException:
                        case (short)MessageTypes32.SessionIdNotFound:
                            _clientTransceiver.Stop();
                            AddExceptionMessage(packet);
                            break;
                        // Opens UDP with the host and port saved by Start.
                        case (short)MessageTypes32.JoinPendUDPGroup:
                            StartUDPConnection();
                            break;
                        case (short)MessageTypes32.SessionAuthenticated:
                            // Callers receive this under the JoinPendUDPGroup type with the text
                            // Login succeeded, not as SessionAuthenticated.
                            ClientNetMessage message = new ClientNetMessage(packet.SourceID, packet.MessageClass, (short)MessageTypes32.JoinPendUDPGroup, "Login succeeded", packet.SentTime);
                            AddMessageToIncomingQueue(message);
                            break;
                        case (short)MessageTypes32.SessionDisconnected:
                            if (_isSwitchingServer == false)
                            {
                                // Outside a switch, the disconnect is queued with the payload text
                                // appended, so the payload must be non-null.
                                ClientNetMessage disconnectMessage = new ClientNetMessage(packet.SourceID, packet.MessageClass, packet.MessageType, "You have been disconnected " + packet.Payload.ToString(), packet.SentTime);
                                AddMessageToIncomingQueue(disconnectMessage);
                            }
                            break;
                        // Dropped without reaching the queue.
                        case (short)MessageTypes32.PacketProcessEvent:
                            break;
                        case (short)MessageTypes32.AppDomainInformationList:
                            // The payload is cast to a byte array and parsed into an
                            // AppServerList, which callers receive as Data.
                            AppServerList list = new AppServerList((byte[])packet.Payload);
                            ClientNetMessage listMessage = new ClientNetMessage(packet.SourceID, packet.MessageClass, packet.MessageType, list,packet.SentTime);
                            AddMessageToIncomingQueue(listMessage);
                            break;
                        case (short)MessageTypes32.ApplicationDomainJoined:
                            // Each channel that exists gets the domain id stored by
                            // SendApplicationDomainRequest; callers then get a message with no
                            // data.
                            if (_clientTransceiver.TcpChannel != null)
                                _clientTransceiver.TcpChannel.ApplicationDomainId = _applicationDomainId;
                            if (_clientTransceiver.UdpChannel != null)
                                _clientTransceiver.UdpChannel.ApplicationDomainId = _applicationDomainId;
                            ClientNetMessage joinedMessage = new ClientNetMessage(packet.SourceID, packet.MessageClass, packet.MessageType, null,packet.SentTime);
                            AddMessageToIncomingQueue(joinedMessage);
                            break;
                        default:
                            // Other system types pass through unchanged.
                            HandlePacket(packet);
                            break;
                    }
                }
                else
                {
                    HandlePacket(packet);
                }
            }

            lock (_timerSync)
            {
                // Re-armed only if Stop has not run meanwhile; the next tick starts one interval
                // after this one ends, not after it began.
                if (_packetProcessTimer != null)
                    _packetProcessTimer.Change(_packetTimerInterval, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Called from the tick. Failures, whether returned or thrown, do not leave the tick: they
        /// reach callers as an UnableToJoinApplication message carrying the error text, stamped
        /// with the TCP session id and server time.
        /// </summary>
        private void StartUDPConnection()
        {
            ClientNetMessage message = null;
            try
            {
                bool success = _clientTransceiver.StartUdp(_host, _udpPort, 0);
                if (!success)
                {
                    message = new ClientNetMessage(
                        _clientTransceiver.TcpChannel.SessionId,
                        (byte)PacketClass.ClassSystem,
                        (short)MessageTypes32.UnableToJoinApplication,
                        _clientTransceiver.ErrMessage,
                        _clientTransceiver.TcpChannel.GetServerTime());
                    AddMessageToIncomingQueue(message);
                }
            }
            catch (Exception x)
            {
                message = new ClientNetMessage(
                _clientTransceiver.TcpChannel.SessionId,
                (byte)PacketClass.ClassSystem,
                (short)MessageTypes32.UnableToJoinApplication,
                x.ToString(),
                _clientTransceiver.TcpChannel.GetServerTime());
                AddMessageToIncomingQueue(message);
            }
        }

        private void HandlePacket(Packet packet)
        {
                // Carries the packet's source, class, type, payload and send time into the
                // message.
                ClientNetMessage message = new ClientNetMessage(packet);
                if (message != null)
                {
                    AddMessageToIncomingQueue(message);
                }
        }

        /// <summary>
        /// Keeps the packet's type but forces the system class and turns the payload into text, so
        /// the payload must be non-null.
        /// </summary>
        protected void AddExceptionMessage(Packet packet)
        {
            ClientNetMessage message = new ClientNetMessage(
                packet.SourceID,
                (byte)PacketClass.ClassSystem,
                packet.MessageType,
                packet.Payload.ToString(),
                packet.SentTime);
            _incomingMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Header only: the message carries no data.
        /// </summary>
        protected void AddPacketMessage(Packet packet)
        {
            ClientNetMessage message = new ClientNetMessage(
                packet.SourceID,
                packet.MessageClass,
                packet.MessageType,
                null,
                packet.SentTime);
            _incomingMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// The tick's common path into the queue; derived classes can also use it to queue their
        /// own messages.
        /// </summary>
        protected void AddMessageToIncomingQueue(ClientNetMessage message)
        {
            _incomingMessageQueue.Enqueue(message);
        }
        #endregion
    }
}
