/*
 * Contract for creating a server transceiver for a given server name.
 */
using Velnovio.Logging;

namespace Velnovio.Server.Network
{
    public interface IServerTransceiverFactory
    {
        IServerTransceiver CreateServerTransceiver(string serverName);
    }
}
