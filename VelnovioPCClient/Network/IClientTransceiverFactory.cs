namespace Velnovio.Client.Network
{
    public interface IClientTransceiverFactory
    {
        /// <summary>
        /// serverName is the server's application identifier, which the UDP connection needs.
        /// </summary>
        IClientTransceiver CreateClientTransceiver(string serverName, string appName);
    }
}
