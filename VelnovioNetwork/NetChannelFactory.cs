/*
 * Makes each channel a NetChannel over the given connection, logging through the given logger.
 */
using Velnovio.Logging;

namespace Velnovio.Network
{
    public class NetChannelFactory : INetChannelFactory
    {
        public INetChannel CreateChannel(INetConnection connection, ILogger logger)
        {
            return new NetChannel(connection, logger);
        }
    }
}
