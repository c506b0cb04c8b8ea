using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Velnovio.Client.Network;
using Velnovio.Logging;
using Velnovio.Server;
using Velnovio.Server.DataStructures;
using VelnovioTest.Client.Network;

namespace Velnovio.Tests.ServerStop
{
    /// <summary>
    /// Starts a VelnovioServer and stops it while a client sends, again and again. The test host
    /// outlives an unhandled exception on a timer thread, so the test runs this in a process of
    /// its own, which such an exception ends with a nonzero exit code.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            for (int i = 0; i < 10; i++)
            {
                int tcpPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
                int udpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
                VelnovioServer server = new VelnovioServer();
                server.AddApplicationDomain(1, "TestDomain", SimulationStorageType.Quadtree).AddZone(1, "Zone1", 0, 0, 1000, 1000);
                server.StartServer("127.0.0.1", tcpPort, udpPort);

                GameNetwork client = new GameNetwork(new ClientTransceiverFactory(), new ClientLogger());
                client.Start("127.0.0.1", tcpPort, udpPort, 5, 100);
                bool stopped = false;
                Thread sender = new Thread(() => { while (!Volatile.Read(ref stopped)) client.SendCharacterListRequest(); });
                sender.Start();

                // The client's last packets are still on their way while the server stops.
                Thread.Sleep(20 + i);
                Volatile.Write(ref stopped, true);
                server.StopServer();
                sender.Join();
                client.Stop();
            }

            // Lets a timer pass that was running at the last stop finish. Exit stops the timers
            // still running without the thread aborts that Mono uses when Main returns; an abort
            // in its timer thread can be reported as unhandled of its own.
            Thread.Sleep(200);
            Environment.Exit(0);
        }

        private static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }
    }
}
