/*
 * Contract for an application domain that groups zones, each a QuadTree addressed by a short id.
 * It stores state objects, queries them by zone, rectangle, id and type, or along a movement path
 * for collisions, and accepts internal and outgoing server messages.
 */
using System.Collections.Generic;
using Velnovio.Server.Network;
using System.Drawing;
using Velnovio.Math;

namespace Velnovio.Server.DataStructures
{
    public interface IApplicationDomain
    {
        short ApplicationDomainId { get; }
        string Name { get; }
        void RemoveClient(int clientId);
        /// <summary>
        /// Node sizes default to 10 by 10 units unless the caller passes smaller or larger limits.
        /// </summary>
        void AddZone(short zoneId, string name, float startX, float startY, float width, float height, float minNodeWidth = 10.0f, float minNodeHeight = 10.0f);
        QuadTree GetZone(short zoneId);

        void RemoveStateObject(StateObject stateObject);
        void AddStateObject(StateObject stateObject);
        List<StateObject> QueryStateObjects(short zoneId, RectangleF areaOfInterest);
        List<StateObject> QueryAllStateObjects(short zoneId);
        void AddInternalMessage(ServerMessage message);
        void AddOutgoingMessage(ServerMessage message);

        StateObject GetStateObject(int Id, byte stateObjectType);
        List<StateDynamicEntity> GetStateDynamicEntitiesByType(short zoneId, byte stateObjectType);

        List<StateObject> GetCollisionItems(short zoneId, Quadrilateral size, Vector2F origin, Vector2F heading, float distanceTraveled);
    }
}
