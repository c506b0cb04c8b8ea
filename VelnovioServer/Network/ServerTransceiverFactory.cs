/*
 * Each call builds a fresh Ninject kernel from the network, logger and server network modules. It
 * resolves a transceiver from that kernel and names it after serverName.
 */
using Ninject;
using Velnovio.Logging;
using Velnovio.Network;
using System;

namespace Velnovio.Server.Network
{
    public class ServerTransceiverFactory : IServerTransceiverFactory
    {
        public IServerTransceiver CreateServerTransceiver(string serverName)
        {
            StandardKernel kernel = new StandardKernel(new NetworkModule(), new LoggerModule(), new ServerNetworkModule());
            IServerTransceiver transceiver = kernel.Get<IServerTransceiver>();
            (transceiver as ServerTransceiver).ServerName = serverName;
            return transceiver;
        }
    }
}
