/*
 * Each accessor maps isUdp to index 1 and TCP to index 0, so the three two-element arrays stay
 * aligned by transport.
 */
using System.Net;
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    /// <summary>
    /// The token, end point and state of each transport, kept apart for TCP and UDP.
    /// </summary>
    public partial class ClientInfo
    {
        /// <summary>
        /// Slots start null, so GetToken and GetEndPoint return null for a transport that has
        /// nothing stored yet.
        /// </summary>
        private string[] _tokens = new string[2];
        private IPEndPoint[] _endPoints = new IPEndPoint[2];
        private ChannelState[] _states = new ChannelState[2];

        public string GetToken(bool isUdp)
        {
            return _tokens[isUdp ? 1 : 0];
        }

        public void SetToken(string token, bool isUdp)
        {
            _tokens[isUdp ? 1 : 0] = token;
        }

        public IPEndPoint GetEndPoint(bool isUdp)
        {
            return _endPoints[isUdp ? 1 : 0];
        }

        public ChannelState GetState(bool isUdp)
        {
            return _states[isUdp ? 1 : 0];
        }

        /// <summary>
        /// Setting one transport's state leaves the other's slot unchanged.
        /// </summary>
        public void SetState(ChannelState state, bool isUdp)
        {
            _states[isUdp ? 1 : 0] = state;
        }
    }
}
