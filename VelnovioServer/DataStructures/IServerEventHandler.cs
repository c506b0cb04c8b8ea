/*
 * Contract for a handler that processes messages of one class and type id, given a logger and
 * domain.
 */
using System;
using Velnovio.Server.Network;
using Velnovio.Logging;

namespace Velnovio.Server.DataStructures
{
    public interface IServerEventHandler
    {
        Byte MessageClassHandled { get; }
        Int16 MessageTypeIDHandled { get; }
        void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain);
    }
}
