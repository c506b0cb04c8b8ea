// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

namespace Lidgren.Network
{
    /// <summary>A peer that accepts incoming connect requests from clients with the same app identifier.</summary>
    public class NetServer : NetPeer
    {
        /// <summary>Creates a server; call Start() to begin listening.</summary>
        public NetServer(NetPeerConfiguration config)
            : base(config)
        {
        }

        internal override bool AcceptsIncomingConnections => true;
    }
}
