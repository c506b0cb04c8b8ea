/*
 * Ninject module that binds the transceiver and factory interfaces to their concrete classes when
 * loaded.
 */
using Ninject.Modules;

namespace Velnovio.Server.Network
{
    public class ServerNetworkModule : NinjectModule 
    {        
        public override void  Load()
        {
            Bind<IServerTransceiver>().To<ServerTransceiver>();
            Bind<IServerTransceiverFactory>().To<ServerTransceiverFactory>();
        }
    }
}
