/*
 * Describes one application server that a client can connect to, for an AppServerList to carry.
 * Host, name, description and domain id are fixed at construction; only the two ports can be
 * changed afterwards.
 */
namespace Velnovio.Network
{
    /// <summary>
    /// Where one application domain is served: host, TCP and UDP ports, name and domain id.
    /// </summary>
    public class AppServer
    {
        private string _host;
        private int _tcpPort;
        private int _udpPort;
        private string _name;
        private string _description;
        private short _applicationDomainId;

        public string Host { get { return _host; } }

        public int TcpPort { get { return _tcpPort; } set { _tcpPort = value; } }

        public int UdpPort { get { return _udpPort; } set { _udpPort = value; } }

        public string Name { get { return _name; } }

        public string Description { get { return _description; } }

        public short ApplicationDomainId { get { return _applicationDomainId; } }

        public AppServer(string host, int tcpPort, int udpPort, string name, string description, short applicationDomainId)
        {
            _host = host;
            _tcpPort = tcpPort;
            _udpPort = udpPort;
            _name = name;
            _description = description;
            _applicationDomainId = applicationDomainId;
        }

        public override string ToString()
        {
            // Example: name Lobby, domain 2, host alpha and ports 9000 and 9001 give "Lobby
            // (domain 2) alpha TCP 9000 UDP 9001".
            return _name + " (domain " + _applicationDomainId + ") " + _host + " TCP " + _tcpPort + " UDP " + _udpPort;
        }
    }
}
