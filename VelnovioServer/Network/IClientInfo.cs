/*
 * Contract for per-client data in which the token, endpoint and channel state are read and written
 * per channel, selected by the isUdp flag.
 */
using System.Net;
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    public interface IClientInfo
    {
        string UserName { get; }
        int SessionId { get; }
        int AccountId { get; set; }
        short ApplicationDomainId { get; set; }
        void SetUserName(string userName, bool isUdp);
        string GetToken(bool isUdp);
        void SetToken(string token, bool isUdp);
        IPEndPoint GetEndPoint(bool isUdp);
        ChannelState GetState(bool isUdp);
        void SetState(ChannelState state, bool isUdp);
    }
}
