/*
 * End-to-end tests of the client library. Each test opens a TestServer on loopback, connects
 * GameNetwork clients to it and asserts on the replies they read back. Tests that log in pass true
 * to TestServer; with false, a login is answered with the no-login-handler failure. Replies are
 * awaited by polling helpers that give up after a timeout and return null, so a missing reply
 * fails an assert instead of hanging the run. One test bypasses GameNetwork and drives a
 * ClientTransceiver and a raw NetClient by hand to reach the UDP add-connection challenge.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Lidgren.Network;
using Velnovio.Client.Network;
using Velnovio.Logging;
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
            // Disposing the TestServer at the end of the block shuts the server down even when an
            // assert fails.
            using (TestServer server = new TestServer(true))
            {
                GameNetwork client = server.Connect();
                // Connect alone already yields a positive session id, before any login.
                Assert.True(client.SessionId > 0);

                client.Login("player", TestHandler.Password);
                // A successful login shows up as a JoinPendUDPGroup message whose data is the text
                // below.
                ClientNetMessage success = TestServer.WaitFor(client, (short)MessageTypes32.JoinPendUDPGroup);
                Assert.Equal("Login succeeded", success.Data);

                // The login reply alone does not show that the UDP side has joined. The test polls
                // until the transceiver has a UDP channel carrying the same session id as the
                // client, and only then expects a UDP send to reach a handler.
                Assert.True(TestServer.Eventually(() => client.ClientTransceiver.UdpChannel != null && client.ClientTransceiver.UdpChannel.SessionId == client.SessionId));
                client.SendUDP(true, 5, "hello", NetTransportType.Reliable);
                // The reply comes back as message type 5, with " by UDP" appended to the text that
                // was sent.
                ClientNetMessage echo = TestServer.WaitFor(client, 5);
                Assert.Equal("hello by UDP", echo.Data);
            }
        }

        [Fact]
        public void LoginWithWrongPasswordFails()
        {
            using (TestServer server = new TestServer(true))
            {
                GameNetwork client = server.Connect();
                // The name is accepted but the password differs from TestHandler.Password, so the
                // failure names the password.
                client.Login("player", "not the password");

                ClientNetMessage failed = TestServer.WaitFor(client, (short)MessageTypes32.LoginFailed);
                Assert.NotNull(failed);
                Assert.Equal("Wrong password.", failed.Data);
            }
        }

        [Fact]
        public void LoginWithoutHandlerFailsAndStopsTheTransceiver()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork client = server.Connect();
                // The password is right here; the failure comes from TestServer(false), whose
                // domain has no login handler.
                client.Login("player", TestHandler.Password);

                ClientNetMessage failed = TestServer.WaitFor(client, (short)MessageTypes32.LoginFailed);
                Assert.NotNull(failed);
                Assert.Equal("No login handler in application domain VelnovioServer.", failed.Data);

                // The list request is answered before login, so silence means the connection is gone.
                client.SendApplicationDomainListRequest();
                // NextMessage waits a full second, and any message at all, not only the list
                // reply, would fail the test.
                Assert.Null(NextMessage(client, 1000));
            }
        }

        [Fact]
        public void StartGivesEachClientItsOwnSessionId()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork first = server.Connect();
                GameNetwork second = server.Connect();

                Assert.True(first.SessionId > 0);
                Assert.True(second.SessionId > 0);
                // Both ids come from the same server and must differ from each other.
                Assert.NotEqual(first.SessionId, second.SessionId);
            }
        }

        [Fact]
        public void StartWithNoServerThrowsTheTransceiverError()
        {
            // The port was free a moment ago and nothing listens on it, so the TCP connect is
            // refused.
            int port = TestServer.FreePort(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            GameNetwork client = new GameNetwork(new ClientTransceiverFactory(), new ClientLogger());

            // Assert.Throws matches the exact type, so a subclass of Exception would fail here.
            // The message must also equal the transceiver's ErrMessage, which shows that Start
            // throws with that text.
            Exception error = Assert.Throws<Exception>(() => client.Start("127.0.0.1", port, port, 2, 100));
            Assert.StartsWith("Unable to connect to 127.0.0.1:" + port + ".", error.Message);
            Assert.Equal(client.ClientTransceiver.ErrMessage, error.Message);
        }

        [Fact]
        public void AppServerListNamesTheDomainsBeforeLogin()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork client = server.Connect();
                client.SendApplicationDomainListRequest();

                // The domain list is served to a client that has only connected, and its data
                // arrives as an AppServerList.
                ClientNetMessage reply = TestServer.WaitFor(client, (short)MessageTypes32.AppDomainInformationList);
                Assert.NotNull(reply);
                AppServerList list = Assert.IsType<AppServerList>(reply.Data);
                // Exactly one entry is expected, carrying the name TestDomain, id 1 and both of
                // the TestServer's ports.
                AppServer domain = Assert.Single(list.AppServerCollection);
                Assert.Equal("TestDomain", domain.Name);
                Assert.Equal(1, domain.ApplicationDomainId);
                Assert.Equal(server.TcpPort, domain.TcpPort);
                Assert.Equal(server.UdpPort, domain.UdpPort);
            }
        }

        [Fact]
        public void DomainRequestBeforeLoginIsRefusedAsNotLoggedIn()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork client = server.Connect();
                // Asking to join domain 1 before logging in is answered with a MessageException
                // rather than a join refusal.
                client.SendApplicationDomainRequest(1);

                ClientNetMessage error = TestServer.WaitFor(client, (short)MessageTypes32.MessageException);
                Assert.NotNull(error);
                Assert.Equal("The client cannot make this request because it is not logged in.", error.Data);
            }
        }

        [Fact]
        public void DomainRequestAfterLoginJoinsOnceThenIsRefused()
        {
            using (TestServer server = new TestServer(true))
            {
                GameNetwork client = server.LogIn("player");

                client.SendApplicationDomainRequest(1);
                Assert.NotNull(TestServer.WaitFor(client, (short)MessageTypes32.ApplicationDomainJoined));
                // A successful join sets the domain id on both the TCP and the UDP channel, so
                // both are checked.
                Assert.Equal(1, client.ClientTransceiver.TcpChannel.ApplicationDomainId);
                Assert.Equal(1, client.ClientTransceiver.UdpChannel.ApplicationDomainId);

                // Repeating the request for the domain already joined is refused with
                // UnableToJoinApplication.
                client.SendApplicationDomainRequest(1);
                ClientNetMessage refused = TestServer.WaitFor(client, (short)MessageTypes32.UnableToJoinApplication);
                Assert.NotNull(refused);
                Assert.Equal("Already using application domain 1", refused.Data);
            }
        }

        [Fact]
        public void CharacterListRequestIsAnsweredByItsHandler()
        {
            using (TestServer server = new TestServer(true))
            {
                GameNetwork client = server.LogIn("alice");
                client.SendCharacterListRequest();

                // The character list reply arrives as message type 0 with message class 251, and
                // its data carries the logged-in name.
                ClientNetMessage reply = TestServer.WaitFor(client, 0);
                Assert.NotNull(reply);
                Assert.Equal(251, reply.MessageClass);
                Assert.Equal("Characters of alice", reply.Data);
            }
        }

        [Fact]
        public void SecondLoginWithSameNameIsDisconnectedWithTheReason()
        {
            using (TestServer server = new TestServer(true))
            {
                // The server's first link-dead pass can count a client that has not sent yet as
                // link dead, and a link-dead player is replaced; connecting the newcomer first
                // keeps that pass away from the player already playing.
                GameNetwork second = server.Connect();
                GameNetwork first = server.LogIn("bob");
                // The same name and the right password come from a second connection; the newcomer
                // is the one disconnected, with the reason as data.
                second.Login("bob", TestHandler.Password);

                ClientNetMessage disconnected = TestServer.WaitFor(second, (short)MessageTypes32.SessionDisconnected);
                Assert.NotNull(disconnected);
                Assert.Equal("You have been disconnected Client  bob is already connected!", disconnected.Data);

                // The player already playing keeps the session.
                first.SendCharacterListRequest();
                ClientNetMessage reply = TestServer.WaitFor(first, 0);
                Assert.NotNull(reply);
                Assert.Equal("Characters of bob", reply.Data);
            }
        }

        [Fact]
        public void StoppedServerIsReportedAsLostConnectionAfterASwitch()
        {
            // No using: TestServer.Dispose would call StopServer a second time, which throws.
            TestServer server = new TestServer(true);
            // Declared outside the try so that the second block can read messages and stop the
            // client after the server is gone.
            GameNetwork client;
            try
            {
                client = server.LogIn("player");
                // After the switch the client again receives JoinPendUDPGroup, and its UDP channel
                // again carries the session id. Both are awaited before the server is stopped.
                client.SwitchServer("127.0.0.1", server.TcpPort, 0, "");
                Assert.NotNull(TestServer.WaitFor(client, (short)MessageTypes32.JoinPendUDPGroup));
                Assert.True(TestServer.Eventually(() => client.ClientTransceiver.UdpChannel != null && client.ClientTransceiver.UdpChannel.SessionId == client.SessionId));
            }
            finally
            {
                // Stops the server whether or not the asserts above passed; the loss is then
                // checked on the client side.
                server.Server.StopServer();
            }

            try
            {
                ClientNetMessage lost = TestServer.WaitFor(client, (short)MessageTypes32.SessionDisconnected);
                Assert.NotNull(lost);
                // StartsWith is used because more text may follow the lost-connection reason.
                Assert.StartsWith("You have been disconnected The connection to the server was lost.", (string)lost.Data);
            }
            finally
            {
                // The client is stopped in a finally, so its connections do not outlive the test
                // when the assert fails.
                client.Stop();
            }
        }

        [Fact]
        public void KeepAliveAnswersAreNotReportedToTheGame()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork client = server.Connect();

                // The first keep-alive goes once NetTime passes 5 s, then every 5 s; the server
                // answers at once. Read for a second past the first one.
                Stopwatch watch = Stopwatch.StartNew();
                // NetTime counts from when its stopwatch first started in this process, so in a
                // long run 6 s may already have passed, and the loop then lasts only its minimum
                // second. Example: with NetTime.Now at 2 on entry, the loop runs about 4 s, until
                // NetTime reaches 6, one second after the first keep-alive at 5.
                while (watch.ElapsedMilliseconds < 1000 || NetTime.Now < 6)
                {
                    ClientNetMessage message = client.ReadMessage();
                    // The loop sleeps only when the queue is empty; every message read is checked,
                    // and none may be a keep-alive.
                    if (message == null) Thread.Sleep(10);
                    else Assert.NotEqual((short)SystemOps.OpKeepAlive, message.MessageType);
                }
            }
        }

        [Fact]
        public void WrongAddConnectionChallengeAnswerIsRefused()
        {
            using (TestServer server = new TestServer(true))
            {
                // A bare transceiver logs in over TCP and, unlike ClientNetwork, does not join UDP.
                ClientTransceiver tcp = new ClientTransceiver("VelnovioServer", "", new ClientLogger());
                // The app identifier must equal the server's, since only peers with the same
                // identifier connect to each other.
                NetClient udp = new NetClient(new NetPeerConfiguration("VelnovioServer"));
                try
                {
                    // If the TCP start fails, the transceiver's ErrMessage becomes the assert's
                    // failure text.
                    Assert.True(tcp.StartTcp("127.0.0.1", server.TcpPort, 5), tcp.ErrMessage);
                    tcp.Login("player", TestHandler.Password, false);
                    // Each poll calls Update and then ReadPacket. SessionAuthenticated confirms
                    // the TCP login before UDP is opened by hand.
                    Assert.NotNull(WaitForPacket(() => { tcp.Update(); return tcp.ReadPacket(); }, (short)MessageTypes32.SessionAuthenticated));

                    udp.Start();
                    udp.Connect("127.0.0.1", server.UdpPort);
                    // Polls until the raw client reports Connected, because its ServerConnection
                    // is wrapped on the next line.
                    Assert.True(TestServer.Eventually(() => udp.ConnectionStatus == NetConnectionStatus.Connected));
                    // UdpNetConnection.For wraps the server connection so that a NetChannel can
                    // build and send packets over it.
                    NetChannel channel = new NetChannel(UdpNetConnection.For(udp.ServerConnection), new ClientLogger());
                    Func<Packet> readUdp = () =>
                    {
                        NetIncomingMessage message = udp.ReadMessage();
                        // Status changes and other non-data messages become null, which
                        // WaitForPacket treats like an empty read.
                        if (message == null || message.MessageType != NetIncomingMessageType.Data) return null;
                        // The whole message body is parsed as one Packet.
                        return new Packet(message.ReadBytes(message.LengthBytes), "");
                    };

                    Send(channel, SystemOps.OpTokenRequest, null);
                    Packet token = WaitForPacket(readUdp, (short)SystemOps.OpTokenResponse);
                    Assert.NotNull(token);
                    // The token response's TargetID becomes the channel's session id before the
                    // add-connection request is sent.
                    channel.AssignSessionId(token.TargetID);

                    // The payload is the TCP channel's session id, which points the request at the
                    // session logged in over TCP; the server answers with a challenge string.
                    Send(channel, SystemOps.OpAddServerConnectionRequest, tcp.TcpChannel.SessionId);
                    Packet challenge = WaitForPacket(readUdp, (short)SystemOps.OpAddServerConnectChallenge);
                    Assert.NotNull(challenge);

                    // The answer hashes a string other than the token together with the challenge,
                    // so the server must reject it with the text below.
                    Send(channel, SystemOps.OpAddServerConnectChallengeResponse, NetworkUtility.OneWayHash("not the token", (string)challenge.Payload));
                    Packet failed = WaitForPacket(readUdp, (short)SystemOps.OpAddServerConnectFailed);
                    Assert.NotNull(failed);
                    Assert.Equal("Challenge result incorrect.", failed.Payload);
                }
                finally
                {
                    // Both transports are closed even when an assert above fails.
                    tcp.Stop();
                    udp.Shutdown("Test over.");
                }
            }
        }

        /// <summary>
        /// The next message of any type, or null after the timeout.
        /// </summary>
        private static ClientNetMessage NextMessage(ClientNetwork client, int milliseconds)
        {
            // Polls every 10 ms and returns the first message of any type. Null means nothing
            // arrived within the given number of milliseconds.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                ClientNetMessage message = client.ReadMessage();
                if (message != null) return message;
                Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// Reads until a packet of the type comes, skipping others; null after 5 s.
        /// </summary>
        private static Packet WaitForPacket(Func<Packet> read, short messageType)
        {
            // Packets of other types are consumed and dropped, so a later wait cannot see them.
            // The 5 ms sleep happens only when nothing was read.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                Packet packet = read();
                if (packet == null) Thread.Sleep(5);
                else if (packet.MessageType == messageType) return packet;
            }
            return null;
        }

        private static void Send(NetChannel channel, SystemOps messageType, object payload)
        {
            // Every request goes out as a system-class packet with reliable ordered delivery. The
            // payload is set after the packet is created, then the packet is added to the channel
            // and Send is called.
            Packet packet = channel.CreatePacket((byte)PacketClass.ClassSystem, (short)messageType, NetDeliveryMethod.ReliableOrdered, false);
            packet.Payload = payload;
            channel.AddPacket(packet);
            channel.Send();
        }
    }
}
