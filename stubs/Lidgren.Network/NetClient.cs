// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project.

using System;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
    /// <summary>A peer holding at most one connection, to a server.</summary>
    public class NetClient : NetPeer
    {
        /// <summary>Creates a client; call Start() before Connect().</summary>
        public NetClient(NetPeerConfiguration config)
            : base(config)
        {
        }

        /// <summary>The connection to the server once Connected, else null.</summary>
        public NetConnection ServerConnection
        {
            get
            {
                NetConnection connection = FirstConnection();
                return connection != null && connection.Status == NetConnectionStatus.Connected ? connection : null;
            }
        }

        /// <summary>Status of the connection to the server; Disconnected when there is none.</summary>
        public NetConnectionStatus ConnectionStatus
        {
            get
            {
                NetConnection connection = FirstConnection();
                return connection != null ? connection.Status : NetConnectionStatus.Disconnected;
            }
        }

        /// <summary>
        /// Starts connecting to a server (Start() must have been called). The request is re-sent every
        /// 250 ms until answered; after 5 seconds without an answer the connection becomes Disconnected
        /// with the reason "Connection timed out". Progress is reported through StatusChanged messages.
        /// </summary>
        public NetConnection Connect(string host, int port)
        {
            if (host == null) throw new ArgumentNullException("host");
            if (Status != NetPeerStatus.Running) throw new InvalidOperationException("Call Start() before Connect().");
            if (FirstConnection() != null) throw new InvalidOperationException("The client already has a connection.");

            return InitiateConnection(new IPEndPoint(ResolveAddress(host), port));
        }

        private IPAddress ResolveAddress(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address)) return address;

            AddressFamily family = (Configuration.LocalAddress ?? IPAddress.Any).AddressFamily;
            foreach (IPAddress candidate in Dns.GetHostAddresses(host))
            {
                if (candidate.AddressFamily == family) return candidate;
            }
            throw new ArgumentException("Cannot resolve host '" + host + "' to a " + family + " address.", "host");
        }
    }
}
