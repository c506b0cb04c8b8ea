// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System.Net;

namespace Lidgren.Network
{
    /// <summary>Settings for a <see cref="NetPeer"/>; set them before calling Start().</summary>
    public class NetPeerConfiguration
    {
        private readonly string _appIdentifier;
        private bool _connectionApprovalEnabled;

        /// <summary>Creates a configuration; only peers with the same identifier can connect to each other.</summary>
        public NetPeerConfiguration(string appIdentifier)
        {
            _appIdentifier = appIdentifier ?? string.Empty;
            LocalAddress = IPAddress.Any;
            MaximumConnections = 32;
        }

        /// <summary>Identifier that must match between client and server.</summary>
        public string AppIdentifier => _appIdentifier;

        /// <summary>Local port to bind; 0 picks any free port.</summary>
        public int Port { get; set; }

        /// <summary>Local address to bind; defaults to <see cref="IPAddress.Any"/>.</summary>
        public IPAddress LocalAddress { get; set; }

        /// <summary>Maximum number of connections accepted by a server.</summary>
        public int MaximumConnections { get; set; }

        /// <summary>
        /// Enables delivery of a message type. Only <see cref="NetIncomingMessageType.ConnectionApproval"/>
        /// can be switched (it is off by default); all other types are always delivered.
        /// </summary>
        public void EnableMessageType(NetIncomingMessageType type)
        {
            if (type == NetIncomingMessageType.ConnectionApproval)
            {
                _connectionApprovalEnabled = true;
            }
        }

        /// <summary>Whether messages of the given type are delivered.</summary>
        public bool IsMessageTypeEnabled(NetIncomingMessageType type)
        {
            return type != NetIncomingMessageType.ConnectionApproval || _connectionApprovalEnabled;
        }
    }
}
