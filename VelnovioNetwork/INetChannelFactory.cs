/*
 * Builds the channel for a new connection, given its logger.
 */
using Velnovio.Logging;

namespace Velnovio.Network
{
    public interface INetChannelFactory
    {
        INetChannel CreateChannel(INetConnection connection, ILogger logger);
    }
}
