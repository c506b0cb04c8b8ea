/*
 * Creates a new ClientTransceiver, with its own new ClientLogger, on each call; nothing is cached.
 */
using Velnovio.Logging;

namespace Velnovio.Client.Network
{
    public class ClientTransceiverFactory : IClientTransceiverFactory
    {
        public IClientTransceiver CreateClientTransceiver(string serverName, string appName)
        {
            return new ClientTransceiver(serverName, appName, new ClientLogger());
        }
    }
}
