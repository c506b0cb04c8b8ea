using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Velnovio.Server.DataStructures;
using Velnovio.Server.Network;
using Velnovio.Math;
using System.Reflection;
using System.IO;
using Velnovio.Logging;
using System.Threading;
using System.Configuration;
using Ninject.Infrastructure.Language;
using System.Drawing;
using Lidgren.Network;
using Velnovio.Network;

namespace Velnovio.Server
{
    public class ApplicationDomain : IApplicationDomain, IComparable, IDisposable
    {

        public short ApplicationDomainId { get { return _applicationDomainId; } }
        public string Name { get { return _name; } }
        // # times the state processor has logged
        private int _timeslogged = 0;
        private bool _stopped = false;
        // Held while the timer is disposed or re-armed, so a tick never re-arms a disposed timer.
        private object _timerLock = new object();
        private ILogger _logger;
        private StateDB2D _stateDB;
        private System.Threading.Timer _processTimer;

        private int _tickRate = 66;
        private int _processInterval = 600;
        private float _lastRun = 0;

        private SimulationStorageType _simType = SimulationStorageType.Quadtree;

        private ConcurrentDictionary<short, QuadTree> _zonesQuadtree = new ConcurrentDictionary<short, QuadTree>();

        // The ObjectPool for the server event handlers.  The key is a combination of
        //  ServerMessageType + ServerMessageId
        private ObjectPool<IServerEventHandler> _eventHandlerPool = new ObjectPool<IServerEventHandler>();
        private String _workingDirectory = String.Empty;
        private List<String> _handlersLoaded = new List<string>();

        // This is the quick lookup to the player stateobjects.  Its called by the clientId
        private ConcurrentDictionary<int, StateDynamicEntity> _players = new ConcurrentDictionary<int, StateDynamicEntity>();

        private ConcurrentQueue<ServerMessage> _outgoingMessages = new ConcurrentQueue<ServerMessage>();
        private ConcurrentQueue<ServerMessage> _incomingMessages = new ConcurrentQueue<ServerMessage>();

        //These are for the processor code
        private object _workerLocker = new object();
        private int _runningWorkers = 0;
        private List<ServerMessage> _messages = new List<ServerMessage>();

        private short _applicationDomainId = 0;
        private String _name = String.Empty;

        internal ApplicationDomain(short applicationDomainId, String name, ILogger logger, SimulationStorageType simulationStorageType)
        {
            _applicationDomainId = applicationDomainId;
            _name = name;
            _logger = logger;
            _stateDB = new StateDB2D(applicationDomainId);

            // TickRate must be a positive integer. It is turned into milliseconds per tick, e.g.
            // 66 gives 1000 / 66 = 15.15, rounded to 15 ms. Zero makes the division infinite and
            // Convert.ToInt32 throw. A missing or unparsable value keeps 66.
            String tickRateString = ConfigurationManager.AppSettings["TickRate"];

            // Set config based on Tickrate
            if (!string.IsNullOrEmpty(tickRateString))
            {
                int tickRate = 0;
                if (Int32.TryParse(tickRateString, out tickRate))
                {
                    _tickRate = tickRate;
                }
            }

            // Determine the time in millisec between the code running the read and update calls
            _processInterval = Convert.ToInt32(System.Math.Round(1.0 / _tickRate * 1000, MidpointRounding.AwayFromZero));


            UpdateServerHandlers();

        }

        public void RemoveClient(int clientId)
        {
            if (_players.ContainsKey(clientId))
            {
                StateDynamicEntity player;
                _players.TryRemove(clientId, out player);
                RemoveStateObject(player);
            }
        }

        //Zones
        public void AddZone(short zoneId, String name, float startX, float startY, float width, float height, float minNodeWidth = 10, float minNodeHeight = 10)
        {
            // Create the Quadtree for this zone.
            QuadTree zone = _stateDB.AddQuadTree(startX, startY, width, height, name, zoneId, minNodeWidth, minNodeHeight);
            // Adding an existing zone id replaces the quadtree in this map.
            _zonesQuadtree.AddOrUpdate(zoneId, zone, (key, oldValue) => zone);
        }

        public QuadTree GetZone(short zoneId)
        {
            // Unknown zone ids give null. Callers below dereference the result, so zoneId must
            // name an added zone.
            if (_zonesQuadtree.ContainsKey(zoneId)) return _zonesQuadtree[zoneId];
            return null;
        }

        public void RemoveStateObject(StateObject stateObject)
        { 
            _stateDB.DeleteStateObject(stateObject);
        }

        public void AddStateObject(StateObject stateObject)
        {
            //This detects if its a player and then adds that reference to the dictionary
            if (stateObject is StateDynamicEntity)
            {
                StateDynamicEntity player = stateObject as StateDynamicEntity;

                // Only a positive ClientId is registered as a player. A later entity with the same
                // ClientId replaces the earlier one.
                if (player.ClientId > 0) _players.AddOrUpdate(player.ClientId, player, (key, value) => player);
            }

            _stateDB.AddStateObject(stateObject);
        }

        //queries
        public List<StateObject> QueryStateObjects(short zoneId, RectangleF areaOfInterest)
        {
            return _stateDB.Query(zoneId, areaOfInterest);
        }

        public StateObject GetStateObject(int Id, Byte stateObjectType)
        {
            return _stateDB.GetStateObject(Id, stateObjectType);
        }

        public List<StateObject> QueryAllStateObjects(short zoneId)
        {
            return _stateDB.GetAllStateObjects(zoneId);
        }

        public List<StateDynamicEntity> GetStateDynamicEntitiesByType(short zoneId, byte stateObjectType)
        {
            QuadTree qt = this.GetZone(zoneId);

            return qt.GetStateDynamicEntitiesByType(stateObjectType);
        }

        public List<StateObject> GetCollisionItems(short zoneId, Quadrilateral size, Vector2F origin, Vector2F heading, float distanceTraveled)
        {
            QuadTree qt = this.GetZone(zoneId);

            return qt.GetCollisionItems(size, origin, heading, distanceTraveled);
        }

        public void AddInternalMessage(ServerMessage message)
        {
            _incomingMessages.Enqueue(message);
        }

        public void AddOutgoingMessage(ServerMessage message)
        {
            _outgoingMessages.Enqueue(message);
        }

        internal ServerMessage GetOutgoingMessage()
        {
            ServerMessage msg = null;

            // Returns null when the outgoing queue is empty.
            if (_outgoingMessages.TryDequeue(out msg))
            {
                return msg;
            }
            return null;
        }

        //events
        private void UpdateServerHandlers()
        {
            String eventPath = ConfigurationManager.AppSettings["EventDeployPath"];
            if (String.IsNullOrEmpty(eventPath)) eventPath = "";

            // An empty EventDeployPath means the executing assembly's own directory. A missing
            // directory loads no handlers and logs nothing.
            _workingDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), eventPath);

            if (!Directory.Exists(_workingDirectory)) return;

            LoadEventHandlers();
            _logger.Info("Loaded " + _eventHandlerPool.Count + " handlers in Application Domain " + _name + ".");
        }

        private void LoadEventHandlers()
        {
            // Clearing first makes a reload replace the handler set instead of adding to it.
            _eventHandlerPool.Clear();

            foreach (String filename in Directory.GetFiles(_workingDirectory))
            {
                if (Path.GetExtension(filename).ToLower() == ".dll")
                {
                    // Load failures here are not caught, so a bad .dll throws out of the
                    // constructor.
                    LoadHandlersFromAssembly(Assembly.LoadFrom(filename));
                }
            }
        }

        private void LoadHandlersFromAssembly(Assembly eventHandlerAssembly)
        {
            // An exception on any type stops the scan of this assembly. Handlers already added
            // stay, and other assemblies still load.
            try
            {
                foreach (Type type in eventHandlerAssembly.GetTypes())
                {
                    // Only public, non-abstract types implementing the interface are created.
                    // Activator needs a public parameterless constructor.
                    if (type.IsPublic)
                    {
                        if (!type.IsAbstract)
                        {
                            if (type.GetInterface("Velnovio.Server.DataStructures.IServerEventHandler") != null)
                            {
                                IServerEventHandler eventHandler = (IServerEventHandler)Activator.CreateInstance(type);

                                _handlersLoaded.Add(eventHandler.GetType().Name);

                                // This key format must match the one built in RunEventHandler,
                                // class and type separated by one space.
                                String keyName = eventHandler.MessageClassHandled.ToString() + " " + eventHandler.MessageTypeIDHandled.ToString();
                                _eventHandlerPool.AddObjectToPool(eventHandler, keyName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("ApplicationDomain.LoadHandlersFromAssembly error in assembly " + eventHandlerAssembly.FullName, ex);
            }
        }

        protected bool RunEventHandler(ServerMessage message)
        {
            bool hadHandler = false;

            // Setup a couple of key names to use for lookups
            string keyName = message.MessageClass.ToString() + " " + message.MessageType.ToString();  //the normal key
            // A handler registered with message type -1 catches every type in its class, but only
            // when no exact-type handler exists.
            string keyNameWildCard = message.MessageClass.ToString() + " " + "-1"; // the wild card messagetype key

            // Handle the application domain request
            CheckApplicationDomainRequest(message, keyName);

            // Handle the net code login request
            CheckLoginRequest(message, keyName);

            // Handle the disconnect request
            CheckDisconnectClient(message, keyName);
			
            if (_eventHandlerPool.ObjectExists(keyName))
            {
                IServerEventHandler serverEventHandler = _eventHandlerPool.GetObjectFromPool(keyName);
                serverEventHandler.HandleMessage(message, _logger, this);
                hadHandler = true;
            }
            else if (_eventHandlerPool.ObjectExists(keyNameWildCard))
            {
                IServerEventHandler serverEventHandler = _eventHandlerPool.GetObjectFromPool(keyNameWildCard);
                serverEventHandler.HandleMessage(message, _logger, this);
                hadHandler = true;
            }
            return hadHandler;
        }

        /// <summary>
        /// Class 250 type 32412 is a disconnect. The player entry is removed even when a plugin
        /// handler exists. Without a handler, the entity is deleted and a 32413 notice goes to
        /// every entity of the same type in its zone.
        /// </summary>
        private void CheckDisconnectClient(ServerMessage message, String keyName)
        {
            if (message.MessageClass == (byte)PacketClass.ClassSystem && message.MessageType == (short)LoginServerMessages.MT_LOGIN_CLIENT_DISCONNECT)
            {
                StateDynamicEntity client;

                // The clientid is remove here as a convenience instead of in the handler below.  It of course can run with or without error
                if (!_players.TryRemove(message.ClientInfo.SessionId, out client)) return;
                
                // check to see if there is a handler for it
                if (!_eventHandlerPool.ObjectExists(keyName))
                {
                    //remove from the main state
                    QuadTree zone = GetZone(client.CurrentZoneId);
                    _stateDB.DeleteStateObject(client);

                    //get list of player in the same zone and send them the disconnect
                    List<StateDynamicEntity> clients = zone.GetStateDynamicEntitiesByType(client.StateObjectType);

                    foreach (StateDynamicEntity clientItem in clients)
                    {
                        // Send the payload to the client
                        ServerMessage msg = new ServerMessage((float)NetTime.Now, (byte)PacketClass.ClassSystem, 32413);
                        msg.TargetId = clientItem.ClientId;
                        msg.Payload = new ClientDisconnectInfo(client.StateObjectId, client.StateObjectType);
                        _outgoingMessages.Enqueue(msg);
                    }

                }
            }
        }

        private void CheckLoginRequest(ServerMessage message, String keyName)
        {
            float networkTime = (float)NetTime.Now;

            if (message.MessageClass == (byte)PacketClass.ClassSystem && message.MessageType == (short)LoginServerMessages.MT_LOGIN_CLIENT_RESPONSE_LOGIN_MESSAGE)
            {
                // check to see if there is a handler for it
                if (!_eventHandlerPool.ObjectExists(keyName))
                {
                    // Send a login failed message. With no handler for 32408, the same type is sent
                    // back to the sender as the login-failed reply.
                    ServerMessage msg = new ServerMessage(networkTime, (byte)PacketClass.ClassSystem, (short)MessageTypes32.LoginFailed);
                    msg.Payload = "No login handler in application domain " + _name + ".";
                    msg.TargetId = message.SourceId;
                    AddOutgoingMessage(msg);
                }
            }
        }

        private void CheckApplicationDomainRequest(ServerMessage message, String keyName)
        {
            float networkTime = (float)NetTime.Now;

            if (message.MessageClass == (byte)PacketClass.ClassSystem && message.MessageType == 32424)
            {
                if (!_eventHandlerPool.ObjectExists(keyName))
                {
                    ServerMessage msg = null;
                    // An ApplicationDomainId of 0 means the client has no domain yet. Only then is
                    // it assigned and 32425 returned, otherwise 32426.
                    if (message.ClientInfo.ApplicationDomainId == 0)
                    {
                        // Send an application domain success message
                        msg = new ServerMessage(networkTime, (byte)PacketClass.ClassSystem, (short)MessageTypes32.ApplicationDomainJoined);
                        // Payload must be a boxed short. Unboxing any other type throws
                        // InvalidCastException.
                        message.ClientInfo.ApplicationDomainId = (short)message.Payload;
                    }
                    else
                    {
                        // Send an application domain failed message indicating that this client already has an application domain associated to it
                        msg = new ServerMessage(networkTime, (byte)PacketClass.ClassSystem, (short)MessageTypes32.UnableToJoinApplication);
                        msg.Payload = "Already using application domain " + message.ClientInfo.ApplicationDomainId.ToString();
                    }
                    
                    msg.TargetId = message.SourceId;
                    AddOutgoingMessage(msg);
                }
            }
        }

        public void Stop()
        {
            lock (_timerLock)
            {
                _stopped = true;
                // Disarming first keeps the timer from firing again while it is disposed.
                if (_processTimer != null)
                {
                    _processTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _processTimer.Dispose();
                }
            }
        }

        public void Start()
        {
            _logger.Info("Starting " + _name + " State Processor!");

            // Any earlier timer is disarmed and disposed, so repeated Start calls never run two
            // tick loops; after Stop it is disposed already.
            if (!_stopped && _processTimer != null)
            {
                _processTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _processTimer.Dispose();
            }

            _stopped = false;
            // The period is Infinite, so the timer fires once. The finally block in ProcessTimerProcess
            // re-arms it after each tick, so ticks never overlap and the interval counts from the
            // end of the previous tick.
            _processTimer = new System.Threading.Timer(ProcessTimerProcess, null, _processInterval, Timeout.Infinite);

        }

        private void RunProcess(object ent)
        {
            StateDynamicEntity entity = ent as StateDynamicEntity;
            List<ServerMessage> itemData = null;

            try
            {
                entity.Initialize();
                itemData = entity.Update(this, _logger);
            }
            catch (Exception ex)
            {
                _logger.Error("ApplicationDomain.RunProcess for " + Name, ex);
            }

            lock (_workerLocker)
            {
                // Every worker must reach this decrement and pulse, or the tick thread stays in
                // its wait loop. Results are merged under the same lock the tick thread waits on.
                _runningWorkers--;
                if (itemData != null && itemData.Count > 0) _messages.AddRange(itemData);
                Monitor.Pulse(_workerLocker);
            }

        }

        private void ProcessTimerProcess(object sender)
        {
            try
            {

                // count
                _timeslogged++;

                // stop the statetimerprocess from calling itself
                _processTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // The first step is to move everything along that is in the state already....
                RunEvents();

                List<StateDynamicEntity> dynamicEntityList = GetDynamicEntityList();

                // The count is set before any work item is queued, so no worker can decrement it
                // first. The wait below ends only when every queued entity has reached the
                // decrement in RunProcess.
                _runningWorkers = dynamicEntityList.Count;

                foreach (StateDynamicEntity ent in dynamicEntityList)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(RunProcess, ent);
                }

                lock (_workerLocker)
                {
                    while (_runningWorkers > 0) Monitor.Wait(_workerLocker);
                }

                // This call synchronized too
                SendMessages();

            }
            catch (Exception ex)
            {
                _logger.Error("ApplicationDomain.PacketTimerProcess for " + Name, ex);
            }
            finally
            {
                // reset the timer if we haven't been stopped.
                lock (_timerLock)
                {
                    if (!_stopped && _processTimer != null) _processTimer.Change(_processInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Workers append to _messages under this lock. All of them have finished by the time this
        /// runs.
        /// </summary>
        private void SendMessages()
        {
            lock (_workerLocker)
            {
                foreach (ServerMessage msg in _messages)
                {
                    _outgoingMessages.Enqueue(msg);
                }
                _messages.Clear();
            }
        }

        private List<StateDynamicEntity> GetDynamicEntityList()
        {
            List<StateDynamicEntity> list = new List<StateDynamicEntity>();

            // At most 10 dynamic entities are updated per tick, fewer when fewer exist. The loop
            // also stops at the first null.
            int maxSpan = 10;
            if (_stateDB.StateDynamicEntityCount < 10) maxSpan = _stateDB.StateDynamicEntityCount;

            for (int i = 0; i<maxSpan;i++)
            {
                StateDynamicEntity ent = _stateDB.GetNextObjectForProcessing();


                if (ent != null) list.Add(ent);
                else
                {
                    // List is processed so break loop
                    break;
                }
            }
            return list;
        }

        /// <summary>
        /// Drains every queued message on the tick thread before entity updates, so handlers see
        /// state from before this tick's movement.
        /// </summary>
        private void RunEvents()
        {
            ServerMessage message = null;
            while (_incomingMessages.TryDequeue(out message))
            {
                RunEventHandler(message);
            }
        }

        /// <summary>
        /// This method compares instances of appdomains by the name so that we can detect collisions.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Only the name is compared, using String.CompareTo, which is culture-sensitive.
            if (obj is ApplicationDomain)
            {
                ApplicationDomain itemToCompare = (ApplicationDomain)obj;
                return _name.CompareTo(itemToCompare.Name);
            }
            else
                throw new ArgumentException("Object is not an ApplicationDomain.");
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing only stops the tick timer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_stopped) Stop();
            }
        }
        #endregion
    }
}
