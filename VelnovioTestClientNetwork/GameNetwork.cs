/*
 * Adds a character list request to the inherited client network, with construction dependencies
 * passed straight to the base class.
 */
using Velnovio.Client.Network;
using Velnovio.Logging;
using Velnovio.PC.Client;

namespace VelnovioTest.Client.Network
{
    public class GameNetwork : ClientNetwork
    {
        public GameNetwork(IClientTransceiverFactory clientTransceiverFactory,
            ILogger logger) : base(clientTransceiverFactory, logger)
        {
        }

        public void SendCharacterListRequest()
        {
            // The request is just a call to the inherited SendTCP with fixed arguments: true, zero
            // and null.
            SendTCP(true, 0, null);
        }
    }
}
