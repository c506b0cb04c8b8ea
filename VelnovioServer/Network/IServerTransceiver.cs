/*
 * Contract for the server network endpoint. It starts TCP or UDP listening with address, port,
 * timeout and frame rate, finds clients by session id or name, removes or disconnects them with a
 * reason, reports statistics, and returns incoming data through ReadPacket and ReadMessage.
 */
using System.Net.Sockets;
using Velnovio.Network;
using System.Collections.ObjectModel;

namespace Velnovio.Server.Network
{
    public interface IServerTransceiver
    {
        bool BypassLogin { get; set; }
        void StartTcp(string serverIp, int port, int timeout, int frameRate);
        void StartUdp(string serverIp, int port, int timeout, int frameRate);
        void Stop();
        Client GetClient(int sessionId);
        INetChannel GetChannel(int sessionId, bool isUdp);
        Client GetClientByName(string name);
        void RemoveClient(int sessionId, string reason);
        void DisconnectClient(int sessionId, string reason);
        ReadOnlyCollection<StatisticGroup> GetStatistics();
        Velnovio.Network.Packet ReadPacket();
        ServerMessage ReadMessage();
    }
}
