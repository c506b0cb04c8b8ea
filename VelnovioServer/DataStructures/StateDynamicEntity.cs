using System.Collections.Generic;
using Velnovio.Logging;
using Velnovio.Math;
using Velnovio.Server.Network;

namespace Velnovio.Server.DataStructures
{
    /// <summary>
    /// A state object that the application domain's tick updates; games subclass it. A positive
    /// ClientId makes it the player of that client session.
    /// </summary>
    public abstract class StateDynamicEntity : StateObject
    {
        private int _clientId;

        public int ClientId { get { return _clientId; } set { _clientId = value; } }

        protected StateDynamicEntity(int clientId, int stateObjectId, byte stateObjectType, short zoneId, Vector3F position, Quadrilateral size2D)
            : base(stateObjectId, stateObjectType, zoneId, position, size2D)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Runs before each Update.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Moves the entity on by one tick; the messages returned are sent after the tick.
        /// </summary>
        public abstract List<ServerMessage> Update(IApplicationDomain applicationDomain, ILogger logger);
    }
}
