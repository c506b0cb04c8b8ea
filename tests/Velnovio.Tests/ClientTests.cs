using Velnovio.Network;
using Velnovio.PC.Client;
using VelnovioTest.Client.Network;
using Xunit;

namespace Velnovio.Tests
{
    /// <summary>
    /// The client library end to end against a VelnovioServer on loopback, through GameNetwork as
    /// a game uses it.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void LoginThroughHandlerOpensUdpAndSendUdpReachesAHandler()
        {
            using (TestServer server = new TestServer(true))
            {
                GameNetwork client = server.Connect();
                Assert.True(client.SessionId > 0);

                client.Login("player", TestHandler.Password);
                ClientNetMessage success = TestServer.WaitFor(client, (short)MessageTypes32.JoinPendUDPGroup);
                Assert.Equal("Login succeeded", success.Data);

                Assert.True(TestServer.Eventually(() => client.ClientTransceiver.UdpChannel != null && client.ClientTransceiver.UdpChannel.SessionId == client.SessionId));
                client.SendUDP(true, 5, "hello", NetTransportType.Reliable);
                ClientNetMessage echo = TestServer.WaitFor(client, 5);
                Assert.Equal("hello by UDP", echo.Data);
            }
        }
    }
}
