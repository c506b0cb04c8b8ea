using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Velnovio.Client.Network;
using Velnovio.Logging;
using Velnovio.Network;
using Velnovio.PC.Client;
using Velnovio.Server;
using Velnovio.Server.DataStructures;
using VelnovioTest.Client.Network;
using Xunit;

// The tests share ConfigurationManager's EventDeployPath and log4net, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velnovio.Tests
{
    /// <summary>
    /// Test plumbing: free loopback ports, the handler plug-in folder that EventDeployPath points
    /// at, and a VelnovioServer with application domain 1 (zone 1, 1000 by 1000) and its clients.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private List<GameNetwork> _clients = new List<GameNetwork>();

        public VelnovioServer Server { get; private set; }
        public IApplicationDomain Domain { get; private set; }
        public int TcpPort { get; private set; }
        public int UdpPort { get; private set; }

        /// <summary>
        /// With handlers, the domains load the test assembly's IServerEventHandler classes.
        /// </summary>
        public TestServer(bool withHandlers, bool start = true)
        {
            UseHandlers(withHandlers);
            Server = new VelnovioServer();
            Domain = Server.AddApplicationDomain(1, "TestDomain", SimulationStorageType.Quadtree);
            Domain.AddZone(1, "Zone1", 0, 0, 1000, 1000);
            if (!start) return;

            TcpPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
            UdpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
            Server.StartServer("127.0.0.1", TcpPort, UdpPort);
        }

        /// <summary>
        /// A GameNetwork started against this server.
        /// </summary>
        public GameNetwork Connect()
        {
            GameNetwork network = new GameNetwork(new ClientTransceiverFactory(), new ClientLogger());
            network.Start("127.0.0.1", TcpPort, UdpPort, 5, 100);
            _clients.Add(network);
            return network;
        }

        /// <summary>
        /// A client logged in through the handlers, its UDP join done.
        /// </summary>
        public GameNetwork LogIn(string userName)
        {
            GameNetwork client = Connect();
            client.Login(userName, TestHandler.Password);
            ClientNetMessage success = TestServer.WaitFor(client, (short)MessageTypes32.JoinPendUDPGroup);
            Assert.NotNull(success);
            Assert.Equal("Login succeeded", success.Data);
            Assert.True(TestServer.Eventually(() => client.ClientTransceiver.UdpChannel != null && client.ClientTransceiver.UdpChannel.SessionId == client.SessionId));
            return client;
        }

        /// <summary>
        /// Reads the client's messages until one of the given type comes; null after the timeout.
        /// </summary>
        public static ClientNetMessage WaitFor(ClientNetwork network, short messageType, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                ClientNetMessage message = network.ReadMessage();
                if (message == null) Thread.Sleep(10);
                else if (message.MessageType == messageType) return message;
            }
            return null;
        }

        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool Eventually(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// EventDeployPath is not set, so a domain loads the .dll files beside VelnovioServer.dll:
        /// its shadow copy while xunit runs (xunit.runner.json). A copy of this assembly there
        /// brings in its handlers.
        /// </summary>
        public static void UseHandlers(bool withHandlers)
        {
            string assembly = typeof(TestServer).Assembly.Location;
            string handlerFile = Path.Combine(Path.GetDirectoryName(typeof(VelnovioServer).Assembly.Location), Path.GetFileName(assembly));
            if (handlerFile == assembly) throw new InvalidOperationException("The handler tests need xunit's shadow copy.");

            if (withHandlers) File.Copy(assembly, handlerFile, true);
            else File.Delete(handlerFile);
        }

        public static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        public void Dispose()
        {
            foreach (GameNetwork client in _clients) client.Stop();
            if (TcpPort != 0) Server.StopServer();
        }
    }
}
