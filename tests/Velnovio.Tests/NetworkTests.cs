/*
 * Checks the packet wire format by encoding a Packet with GetBytes and decoding the bytes with the
 * byte-array constructor. It then drives the TCP and UDP servers and a NetChannel over real
 * loopback sockets. WithTcp and WithUdp take a port from TestServer.FreePort, start a server on it
 * and connect a client. They pass both to the test body and close both in finally, so a failing
 * assertion still frees the port. Next turns a server's polled ReadMessage into a bounded wait,
 * and ReadPacket reads one length-prefixed frame off a TcpClient. The last tests call
 * NetworkUtility's static helpers directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lidgren.Network;
using Velnovio.Logging;
using Velnovio.Network;
using Xunit;

namespace Velnovio.Tests
{
    /// <summary>
    /// Covers Velnovio.Network: a Packet's wire format per payload kind, TcpNetServer and
    /// UdpNetServer (over the Lidgren stand-in) on loopback, NetChannel's send queue and
    /// disconnect over a real TCP connection, and NetworkUtility's hashes, salts and session ids.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Milliseconds shared by every wait: the TcpClient ReceiveTimeout in WithTcp,
        /// TestServer.Eventually in Next and the UDP status polls; the "5 s" in Next's failure text
        /// assumes this value.
        /// </summary>
        private const int Timeout = 5000;
        /// <summary>
        /// One logger handed to every server and channel created here; nothing reads it back.
        /// </summary>
        private static readonly ILogger Log = new Logger();

        /// <summary>
        /// Each row is one payload kind: a non-ASCII string, a negative short, an int beyond
        /// short's range, a byte array containing 255, and null; the object[] wrapper makes xUnit
        /// pass a single null argument.
        /// </summary>
        [Theory]
        [InlineData("héllo")]
        [InlineData((short)-12345)]
        [InlineData(70000)]
        [InlineData(new byte[] { 0, 1, 255 })]
        [InlineData(new object[] { null })]
        public void Packet_PayloadReadsBackWithItsTypeAndValue(object payload)
        {
            object read = RoundTrip(payload).Payload;

            Assert.Equal(payload, read);
            // The explicit type check shows that each kind keeps its exact runtime type, e.g.
            // (short)-12345 comes back as Int16 and 70000 as Int32; null is skipped because it has
            // no type.
            if (payload != null) Assert.IsType(payload.GetType(), read);
        }

        [Fact]
        public void Packet_AppServerListGoesAsItsBytesAndParsesBack()
        {
            AppServerList list = new AppServerList();
            // Two entries, so both the count and the order of servers are compared after parsing.
            list.AddAppServer(new AppServer("10.0.0.1", 4000, 4001, "Alpha", "first", 1));
            list.AddAppServer(new AppServer("10.0.0.2", 5000, 5001, "Beta", "second", 2));

            // This payload does not come back as an AppServerList but as byte[], so it is rebuilt
            // with the byte[] constructor and compared entry by entry through ToString.
            byte[] read = Assert.IsType<byte[]>(RoundTrip(list).Payload);

            Assert.Equal(list.AppServerCollection.Select(s => s.ToString()),
                new AppServerList(read).AppServerCollection.Select(s => s.ToString()));
        }

        [Fact]
        public void Packet_SerializablePayloadGoesThroughBinaryFormatter()
        {
            // A new instance of the same type comes back, so the two fields are compared rather
            // than the references.
            ClientDisconnectInfo read = Assert.IsType<ClientDisconnectInfo>(RoundTrip(new ClientDisconnectInfo(77, 4)).Payload);

            Assert.Equal(77, read.StateObjectId);
            Assert.Equal(4, read.StateObjectType);
        }

        [Fact]
        public void Packet_HeaderSurvivesAndTokenStaysOffTheWire()
        {
            // Every header field gets a value unlike RoundTrip's, and 251 and 1234 exercise the
            // byte class and the short type.
            byte[] bytes = new Packet("secret-token", 251, 1234, 12.5f, NetDeliveryMethod.Unreliable)
                { SourceID = 17, TargetID = 99, ApplicationDomainId = 9, RequiresLogin = true }.GetBytes();
            // The reader supplies its own token, and the decoded packet carries that one, which
            // shows the token is not taken from the bytes.
            Packet read = new Packet(bytes, "reader-token");

            // The values are boxed, so the types matter too: MessageClass must come back as byte,
            // MessageType and ApplicationDomainId as short.
            Assert.Equal(new object[] { 17, 99, (byte)251, (short)1234, (short)9, 12.5f, NetDeliveryMethod.Unreliable, true },
                new object[] { read.SourceID, read.TargetID, read.MessageClass, read.MessageType, read.ApplicationDomainId, read.SentTime, read.DeliveryMethod, read.RequiresLogin });
            Assert.Equal("reader-token", read.Token);
            // Decoding the whole buffer as UTF-8 turns the check into a text search; it passes
            // only if the sender's token bytes appear nowhere in the encoding.
            Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(bytes));
            // GetSourceID works on the raw bytes rather than a Packet and must find the same 17
            // that the constructor decoded.
            Assert.Equal(17, NetworkUtility.GetSourceID(bytes));
        }

        /// <summary>
        /// Uses a fixed header (class 251, type 1, reliable ordered) and the same token "t" on both
        /// sides, so only the payload differs between callers.
        /// </summary>
        private static Packet RoundTrip(object payload)
        {
            Packet sent = new Packet("t", 251, 1, 0f, NetDeliveryMethod.ReliableOrdered) { Payload = payload };
            return new Packet(sent.GetBytes(), "t");
        }

        [Fact]
        public void TcpServer_ReportsConnectFramedDataAndDisconnect()
        {
            WithTcp((server, client, connect) =>
            {
                Assert.Equal(NetMessageType.Connect, connect.MessageType);
                // The server's connection reports the client's local endpoint as its remote one,
                // which ties this Connect to this TcpClient.
                Assert.Equal(client.Client.LocalEndPoint, connect.SenderConnection.RemoteEndpoint);

                // Two frames in one write: the server must split them by their length prefixes.
                byte[] first = { 1, 2, 3 }, second = { 9, 8, 7, 6, 5 };
                // Each Frame adds a 4-byte length, so the single write is 4+3+4+5 = 16 bytes.
                byte[] frames = Frame(first).Concat(Frame(second)).ToArray();
                client.GetStream().Write(frames, 0, frames.Length);

                foreach (byte[] expected in new[] { first, second })
                {
                    // Each frame becomes its own Data message from the same connection object, and
                    // LengthBytes is the payload size (3, then 5) without the prefix.
                    INetMessage data = Next(server.ReadMessage);
                    Assert.Equal(NetMessageType.Data, data.MessageType);
                    Assert.Same(connect.SenderConnection, data.SenderConnection);
                    Assert.Equal(expected, data.ReadBytes(data.LengthBytes));
                }

                client.Close();
                // Closing the client ends the stream, and the server reports that as Disconnect.
                Assert.Equal(NetMessageType.Disconnect, Next(server.ReadMessage).MessageType);
                // Two Data frames were read, so PacketsReceived counts frames; Connect and
                // Disconnect add nothing to it.
                Assert.Equal(2, server.PacketsReceived);
            });
        }

        [Fact]
        public void UdpServer_ApprovesClientAndReadsItsData()
        {
            WithUdp("TestApp", (server, client) =>
            {
                // The client's identifier matches the server's "TestApp", so the first message is
                // an approval request, and the client stays unconnected until it is approved.
                INetMessage approval = Next(server.ReadMessage);
                Assert.Equal(NetMessageType.ConnectionApproval, approval.MessageType);
                Assert.NotEqual(NetConnectionStatus.Connected, client.ConnectionStatus);

                // Approving lets the handshake finish; the status changes asynchronously, so it is
                // polled for up to Timeout.
                approval.SenderConnection.Approve();
                Assert.True(TestServer.Eventually(() => client.ConnectionStatus == NetConnectionStatus.Connected, Timeout));
                // The server emits Connect only after the approval.
                Assert.Equal(NetMessageType.Connect, Next(server.ReadMessage).MessageType);

                NetOutgoingMessage outgoing = client.CreateMessage();
                outgoing.Write(new byte[] { 4, 5, 6 });
                // Sent reliable ordered on channel 0, so the single message must arrive.
                client.ServerConnection.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered, 0);

                INetMessage data = Next(server.ReadMessage);
                Assert.Equal(NetMessageType.Data, data.MessageType);
                Assert.Equal(new byte[] { 4, 5, 6 }, data.ReadBytes(data.LengthBytes));
                Assert.Same(approval.SenderConnection, data.SenderConnection);
                // Receiving data stamps LastReceivedTime on the connection, so a nonzero value
                // shows the stamp happened.
                Assert.NotEqual(0, data.SenderConnection.LastReceivedTime);
            });
        }

        [Fact]
        public void UdpServer_NeverOffersApprovalToOtherAppIdentifier()
        {
            WithUdp("OtherApp", (server, client) =>
            {
                // Waiting for Disconnected lets the refused handshake finish before the server's
                // queue is read.
                Assert.True(TestServer.Eventually(() => client.ConnectionStatus == NetConnectionStatus.Disconnected, Timeout));
                INetMessage message;
                // Reads until ReadMessage returns null, i.e. the queue is empty, and checks every
                // message; an empty queue also passes.
                while ((message = server.ReadMessage()) != null)
                    Assert.NotEqual(NetMessageType.ConnectionApproval, message.MessageType);
            });
        }

        /// <summary>
        /// A UdpNetServer "TestApp" on a free loopback port and a NetClient with the given app
        /// identifier connecting to it; both shut down afterwards.
        /// </summary>
        private static void WithUdp(string clientAppIdentifier, Action<UdpNetServer, NetClient> test)
        {
            UdpNetServer server = new UdpNetServer();
            NetClient client = new NetClient(new NetPeerConfiguration(clientAppIdentifier));
            try
            {
                // A datagram port, matching the UDP socket the server binds.
                int port = TestServer.FreePort(SocketType.Dgram, ProtocolType.Udp);
                server.Connect("TestApp", "127.0.0.1", port, 10);
                // The client must be started before Connect can be called on it.
                client.Start();
                client.Connect("127.0.0.1", port);
                test(server, client);
            }
            finally
            {
                // The client shuts down before the server; both run in finally, so a failed
                // assertion still releases the port.
                client.Shutdown("done");
                server.Shutdown("done");
            }
        }

        [Fact]
        public void Channel_WritesQueuedPacketsInOrderOnlyOnSend()
        {
            WithTcp((server, client, connect) =>
            {
                // The channel wraps the server side of the accepted connection, so whatever it
                // writes is read from the client's stream.
                INetChannel channel = new NetChannelFactory().CreateChannel(connect.SenderConnection, Log);
                channel.AssignSessionId(42);
                channel.Token = "tok";
                channel.AddPacket(AppPacket(channel, 77, "hi"));
                channel.AddPacket(AppPacket(channel, 78, 5));

                // The 200 ms pause gives any eager write time to arrive; Available staying 0 shows
                // that AddPacket only queues.
                Thread.Sleep(200);
                Assert.Equal(0, client.Available);

                // A single Send writes both queued packets, in the order they were added.
                channel.Send();
                Packet first = ReadPacket(client, "tok"), second = ReadPacket(client, "tok");

                // The session id 42 comes back as both SourceID and TargetID, and RequiresLogin
                // true comes from the CreatePacket argument in AppPacket.
                Assert.Equal(new object[] { 42, 42, (byte)251, (short)77, "hi", true },
                    new object[] { first.SourceID, first.TargetID, first.MessageClass, first.MessageType, first.Payload, first.RequiresLogin });
                Assert.Equal(new object[] { (short)78, 5 }, new object[] { second.MessageType, second.Payload });
            });
        }

        [Fact]
        public void Channel_DisconnectFlushesQueueThenSendsReasonAndCloses()
        {
            WithTcp((server, client, connect) =>
            {
                INetChannel channel = new NetChannelFactory().CreateChannel(connect.SenderConnection, Log);
                channel.AssignSessionId(7);
                channel.AddPacket(AppPacket(channel, 77, "queued"));

                // The order read below is the flushed queued packet, then the farewell packet,
                // then end of stream.
                channel.Disconnect("kicked");

                // Any reader token works, because the token is not on the wire.
                Assert.Equal((short)77, ReadPacket(client, "").MessageType);
                Packet bye = ReadPacket(client, "");
                // The farewell packet is class ClassSystem and type SessionDisconnected, with the
                // session id 7 as source and the reason as payload.
                Assert.Equal(new object[] { (byte)PacketClass.ClassSystem, (short)MessageTypes32.SessionDisconnected, 7, "kicked" },
                    new object[] { bye.MessageClass, bye.MessageType, bye.SourceID, bye.Payload });
                // A Read returning 0 means the server closed the connection; had it stayed open,
                // ReceiveTimeout would make Read throw instead.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            });
        }

        [Fact]
        public void Channel_ChannelNameSetterRaisesPropertyChanged()
        {
            // A null connection suffices because only the property setter is exercised.
            INetChannel channel = new NetChannelFactory().CreateChannel(null, Log);
            List<PropertyChangedArgs> raised = new List<PropertyChangedArgs>();
            channel.PropertyChanged += (sender, args) => { Assert.Same(channel, sender); raised.Add(args); };

            channel.ChannelName = "Alice";

            // Single requires exactly one event for one assignment.
            PropertyChangedArgs changed = Assert.Single(raised);
            Assert.Equal("ChannelName", changed.PropertyName);
            Assert.Equal("Alice", changed.PropertyValue);
        }

        /// <summary>
        /// Lets the channel build an application-class, reliable-ordered packet that requires
        /// login, filled with its session id, then sets the payload.
        /// </summary>
        private static Packet AppPacket(INetChannel channel, short type, object payload)
        {
            Packet packet = channel.CreatePacket((byte)PacketClass.ClassApplication, type, NetDeliveryMethod.ReliableOrdered, true);
            packet.Payload = payload;
            return packet;
        }

        [Fact]
        public void OneWayHash_ChangesWithValueOrSaltOnly()
        {
            // The same inputs give the same hash, and one changed character in either the value or
            // the salt gives a different one.
            string hash = NetworkUtility.OneWayHash("password", "salt");

            Assert.Equal(hash, NetworkUtility.OneWayHash("password", "salt"));
            Assert.NotEqual(hash, NetworkUtility.OneWayHash("password", "salt2"));
            Assert.NotEqual(hash, NetworkUtility.OneWayHash("passwore", "salt"));
        }

        [Fact]
        public void RandomSalt_HasAskedLengthAndDiffersBetweenCalls()
        {
            string salt = NetworkUtility.GenerateRandomSaltString(32);

            // Exactly 32 ASCII letters or digits; two calls differing is a probabilistic check.
            Assert.Matches("^[A-Za-z0-9]{32}$", salt);
            Assert.NotEqual(salt, NetworkUtility.GenerateRandomSaltString(32));
        }

        [Fact]
        public void SessionIds_AreDistinctAndPositiveAcrossThreads()
        {
            ConcurrentBag<int> ids = new ConcurrentBag<int>();
            // 1000 calls spread over the thread pool; ConcurrentBag gathers the results because
            // List<T>.Add is not safe from several threads.
            Parallel.For(0, 1000, i => ids.Add(NetworkUtility.GetSessionId()));

            Assert.All(ids, id => Assert.True(id > 0));
            // 1000 distinct values means no id was handed out twice under contention.
            Assert.Equal(1000, ids.Distinct().Count());
        }

        /// <summary>
        /// A TcpNetServer on a free loopback port, a TcpClient connected to it and the server's
        /// Connect message for that client; both closed afterwards.
        /// </summary>
        private static void WithTcp(Action<TcpNetServer, TcpClient, INetMessage> test)
        {
            TcpNetServer server = new TcpNetServer();
            // Bounds every blocking read that ReadPacket makes on this client's stream.
            TcpClient client = new TcpClient { ReceiveTimeout = Timeout };
            try
            {
                int port = TestServer.FreePort(SocketType.Stream, ProtocolType.Tcp);
                server.Connect("127.0.0.1", port, 5, Log);
                client.Connect(IPAddress.Loopback, port);
                // The first message the server yields after the client connects is its Connect,
                // which is passed as the third argument.
                test(server, client, Next(server.ReadMessage));
            }
            finally
            {
                // The client closes before the server disconnects, and finally runs even when the
                // body throws.
                client.Close();
                server.Disconnect();
            }
        }

        /// <summary>
        /// Polls read through TestServer.Eventually; the lambda keeps each result in message, so
        /// the returned value is the non-null one that ended the wait, and the assertion fails if
        /// none came within Timeout.
        /// </summary>
        private static INetMessage Next(Func<INetMessage> read)
        {
            INetMessage message = null;
            Assert.True(TestServer.Eventually(() => (message = read()) != null, Timeout), "No message within 5 s.");
            return message;
        }

        /// <summary>
        /// Prefixes data with its length as a 4-byte int in BitConverter's byte order; on a
        /// little-endian machine {1,2,3} becomes {3,0,0,0,1,2,3}.
        /// </summary>
        private static byte[] Frame(byte[] data) => BitConverter.GetBytes(data.Length).Concat(data).ToArray();

        /// <summary>
        /// One length-framed packet as TcpNetConnection writes it; the client's ReceiveTimeout bounds the wait.
        /// </summary>
        private static Packet ReadPacket(TcpClient client, string token)
        {
            // Left undisposed, because disposing a BinaryReader closes its stream, which here is
            // the client's connection.
            BinaryReader reader = new BinaryReader(client.GetStream());
            // ReadInt32 takes the length prefix, then ReadBytes takes that many bytes for the
            // Packet constructor.
            return new Packet(reader.ReadBytes(reader.ReadInt32()), token);
        }
    }
}
