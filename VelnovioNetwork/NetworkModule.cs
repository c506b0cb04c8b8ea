using Ninject.Modules;

namespace Velnovio.Network
{
    /// <summary>
    /// Binds the TCP and UDP servers and the channel factory that a server transceiver is built
    /// from.
    /// </summary>
    public class NetworkModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ITcpNetServer>().To<TcpNetServer>();
            Bind<IUdpNetServer>().To<UdpNetServer>();
            Bind<INetChannelFactory>().To<NetChannelFactory>();
        }
    }
}
