/*
 * Console host that builds a server with one quadtree-stored application domain holding one zone,
 * starts it on the loopback address, and runs until a key is pressed.
 */
using System;
using System.Threading;
using log4net;
using Velnovio.Server;
using Velnovio.Server.DataStructures;

namespace VelnovioHostConsole
{
    internal class MainClass
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MainClass));

        public static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");

            // create simulation and zone
            VelnovioServer velnovioServer = new VelnovioServer();
            IApplicationDomain simulation = velnovioServer.AddApplicationDomain(1, "VelnovioDomain", SimulationStorageType.Quadtree);
            simulation.AddZone(1, "Zone1", 0, 0, 5000, 5000, 10f, 10f);

            velnovioServer.StartServer("127.0.0.1", 11000, 11001);

            log.Info("Hit any key to stop...");
            // Polls every 500 ms instead of blocking on a read; the pressed key is never read.
            while (!Console.KeyAvailable)
            {
                Thread.Sleep(500);
            }

            // Runs only once a key has been pressed.
            velnovioServer.StopServer();
        }
    }
}
