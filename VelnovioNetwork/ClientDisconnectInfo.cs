using System;

namespace Velnovio.Network
{
    /// <summary>
    /// Tells the players of a zone which state object left; sent as a packet payload, so it is
    /// serializable.
    /// </summary>
    [Serializable]
    public class ClientDisconnectInfo
    {
        private int _stateObjectId;
        private byte _stateObjectType;

        public int StateObjectId { get { return _stateObjectId; } }

        public byte StateObjectType { get { return _stateObjectType; } }

        public ClientDisconnectInfo(int stateObjectId, byte stateObjectType)
        {
            _stateObjectId = stateObjectId;
            _stateObjectType = stateObjectType;
        }
    }
}
