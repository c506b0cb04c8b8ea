/*
 * Checks the server side in three groups that share TestServer. DomainStateServerTests builds a
 * domain without starting it and checks zones, lookups, area queries and collision sweeps.
 * DomainTickServerTests starts a server and feeds it TickEntity objects and queued internal
 * messages. It then waits with TestServer.Eventually or WaitFor until the domain's tick has acted
 * on them. TickEntity reports back through public counters that it changes with Interlocked, since
 * the tick writes them while the test thread polls. BuildingBlockServerTests calls GlobalCache,
 * ObjectPool and the message orderings directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Velnovio.Logging;
using Velnovio.Math;
using Velnovio.Network;
using Velnovio.PC.Client;
using Velnovio.Server;
using Velnovio.Server.DataStructures;
using Velnovio.Server.Network;
using VelnovioTest.Client.Network;
using Xunit;

namespace Velnovio.Tests
{
    /// <summary>
    /// A dynamic entity for the tick tests: it counts its updates, notes any Update that did not
    /// follow an Initialize, and when ReplyType is set returns a 251 message with payload "tick"
    /// for its own client. With Throws set, Update throws.
    /// </summary>
    internal sealed class TickEntity : StateDynamicEntity
    {
        /// <summary>
        /// 1 between an Initialize and the next Update; each Update swaps it back to 0.
        /// </summary>
        private int _initialized;
        /// <summary>
        /// Written by the tick's thread and read by polling test threads.
        /// </summary>
        public int Updates;
        public int UpdatesWithoutInitialize;
        /// <summary>
        /// 0 means no reply; any other value is the type of the message Update returns.
        /// </summary>
        public short ReplyType;
        public bool Throws;

        public TickEntity(int clientId, int id, byte type, float x, float y)
            : base(clientId, id, type, 1, new Vector3F(x, y, 0), new Quadrilateral(0, 0, 2, 2))
        {
        }

        public override void Initialize()
        {
            // Exchange rather than a plain write, so the flag is published to whichever thread
            // runs Update.
            Interlocked.Exchange(ref _initialized, 1);
        }

        public override List<ServerMessage> Update(IApplicationDomain applicationDomain, ILogger logger)
        {
            // Clears the flag and reads its old value in one step; an old 0 means no Initialize
            // came since the last Update, so Initialize, Update, Update counts one.
            if (Interlocked.Exchange(ref _initialized, 0) == 0) Interlocked.Increment(ref UpdatesWithoutInitialize);
            // Counted before the throw, so an entity with Throws set still shows how often the
            // tick reached it.
            Interlocked.Increment(ref Updates);
            if (Throws) throw new InvalidOperationException("Update failed.");

            List<ServerMessage> messages = new List<ServerMessage>();
            if (ReplyType != 0)
            {
                // Class 251 with ReplyType as its type, addressed through TargetId to the entity's
                // own client.
                ServerMessage message = new ServerMessage(0f, 251, ReplyType);
                message.TargetId = ClientId;
                message.Payload = "tick";
                messages.Add(message);
            }
            return messages;
        }
    }

    /// <summary>
    /// An application domain's state: zones, state objects, area and type queries and the
    /// quad tree beneath them, and collision sweeps. No server is started.
    /// </summary>
    public class DomainStateServerTests
    {
        private static IApplicationDomain NewDomain()
        {
            // Built with start: false; these tests call the domain directly and check each call's
            // effect right away.
            return new TestServer(false, start: false).Domain;
        }

        /// <summary>
        /// Defaults to a 2 by 2, non-solid object in zone 1, the zone the tests query unless they
        /// add their own.
        /// </summary>
        private static StateObject Thing(int id, byte type, float x, float y, float size = 2, short zone = 1, bool solid = false)
        {
            return new StateObject(id, type, zone, new Vector3F(x, y, 0), new Quadrilateral(0, 0, size, size)) { IsSolid = solid };
        }

        [Fact]
        public void ObjectsGoIntoTheirZoneAndAnUnknownZoneIsNullAndRefused()
        {
            IApplicationDomain domain = NewDomain();
            domain.AddZone(2, "Small", 0, 0, 100, 100);
            domain.AddStateObject(Thing(1, 1, 50, 50, zone: 2));

            Assert.Equal(1, domain.GetZone(2).Count);
            Assert.Equal(0, domain.GetZone(1).Count);
            // Zone 3 was never added: GetZone and QueryStateObjects return null for it, while
            // AddStateObject throws.
            Assert.Null(domain.GetZone(3));
            Assert.Throws<StateDataException>(() => domain.AddStateObject(Thing(2, 1, 50, 50, zone: 3)));
            Assert.Null(domain.QueryStateObjects(3, new RectangleF(0, 0, 100, 100)));
        }

        [Fact]
        public void AddedObjectIsFoundByIdAndTypeAndRemovedObjectIsGone()
        {
            IApplicationDomain domain = NewDomain();
            StateObject thing = Thing(1, 3, 100, 100);
            domain.AddStateObject(thing);

            // A lookup needs both the id and the type; the same id with type 4 finds nothing.
            Assert.Same(thing, domain.GetStateObject(1, 3));
            Assert.Null(domain.GetStateObject(1, 4));
            Assert.Equal(new[] { thing }, domain.QueryAllStateObjects(1));

            domain.RemoveStateObject(thing);
            Assert.Null(domain.GetStateObject(1, 3));
            Assert.Empty(domain.QueryAllStateObjects(1));
        }

        [Fact]
        public void SameIdAndTypeIsRefusedButSameIdWithAnotherTypeIsAdded()
        {
            IApplicationDomain domain = NewDomain();
            StateObject first = Thing(1, 3, 100, 100);
            StateObject otherType = Thing(1, 4, 200, 200);
            domain.AddStateObject(first);

            // Id 1 with type 3 is refused again whatever its position, while id 1 with type 4 is a
            // separate key.
            Assert.Throws<StateDuplicateObjectException>(() => domain.AddStateObject(Thing(1, 3, 300, 300)));
            domain.AddStateObject(otherType);

            Assert.Same(first, domain.GetStateObject(1, 3));
            Assert.Same(otherType, domain.GetStateObject(1, 4));
            Assert.Equal(2, domain.QueryAllStateObjects(1).Count);
        }

        [Fact]
        public void AreaQueryFindsOnlyObjectsInsideTheArea()
        {
            IApplicationDomain domain = NewDomain();
            domain.AddStateObject(Thing(1, 3, 100, 100));
            domain.AddStateObject(Thing(2, 3, 120, 130));
            domain.AddStateObject(Thing(3, 3, 800, 800));
            domain.AddStateObject(Thing(4, 3, 100, 400));

            // The area spans (50,50) to (150,150): objects 1 at (100,100) and 2 at (120,130) fall
            // inside, while 3 at (800,800) and 4 at (100,400) do not.
            List<StateObject> found = domain.QueryStateObjects(1, new RectangleF(50, 50, 100, 100));

            Assert.Equal(new[] { 1, 2 }, found.Select(o => o.StateObjectId).OrderBy(id => id));
        }

        [Fact]
        public void AllObjectsOfA5By5GridAreFoundAcrossSiblingNodes()
        {
            IApplicationDomain domain = NewDomain();
            // A 5 by 5 grid from 100 to 900 in steps of 200, spreading 25 objects over the area.
            float[] places = { 100, 300, 500, 700, 900 };
            int id = 0;
            foreach (float x in places)
                foreach (float y in places)
                    domain.AddStateObject(Thing(++id, 3, x, y));

            List<StateObject> all = domain.QueryAllStateObjects(1);

            Assert.Equal(25, all.Count);
            Assert.Equal(Enumerable.Range(1, 25), all.Select(o => o.StateObjectId).OrderBy(i => i));
            // The area (250,250) to (750,750) covers x and y in {300, 500, 700}, so 3 × 3 = 9
            // objects.
            Assert.Equal(9, domain.QueryStateObjects(1, new RectangleF(250, 250, 500, 500)).Count);
        }

        [Fact]
        public void DynamicEntitiesAreListedByTypeAndLeaveTheListWhenRemoved()
        {
            IApplicationDomain domain = NewDomain();
            TickEntity first = new TickEntity(0, 1, 5, 100, 100);
            TickEntity second = new TickEntity(0, 2, 5, 200, 200);
            domain.AddStateObject(first);
            domain.AddStateObject(second);
            domain.AddStateObject(new TickEntity(0, 3, 6, 300, 300));
            domain.AddStateObject(Thing(4, 5, 400, 400));

            // Only dynamic entities of type 5 are listed, in the order added; entity 3 has type 6,
            // and object 4 is a plain StateObject.
            Assert.Equal(new[] { first, second }, domain.GetStateDynamicEntitiesByType(1, 5));
            Assert.Empty(domain.GetStateDynamicEntitiesByType(1, 7));

            domain.RemoveStateObject(first);
            Assert.Equal(new[] { second }, domain.GetStateDynamicEntitiesByType(1, 5));
        }

        [Fact]
        public void LargeStaticObjectIsCutIntoComponentsAndFoundAtItsFarCorner()
        {
            IApplicationDomain domain = NewDomain();
            StateObject big = Thing(1, 3, 500, 500, size: 100);
            domain.AddStateObject(big);

            // A 100 by 100 object yields 100 components.
            Assert.Equal(100, big.Components.Count);
            // (540,540) lies within the object placed at (500,500) with size 100; (700,700) lies
            // outside it.
            Assert.Contains(big, domain.QueryStateObjects(1, new RectangleF(540, 540, 2, 2)));
            Assert.DoesNotContain(big, domain.QueryStateObjects(1, new RectangleF(700, 700, 2, 2)));

            big.CurrentPosition = new Vector3F(200, 200, 0);
            // Move is called after CurrentPosition changes; queries then find the object near
            // (240,240) and no longer near (540,540).
            domain.GetZone(1).Move(big);
            Assert.Contains(big, domain.QueryStateObjects(1, new RectangleF(240, 240, 2, 2)));
            Assert.DoesNotContain(big, domain.QueryStateObjects(1, new RectangleF(540, 540, 2, 2)));

            domain.RemoveStateObject(big);
            // After removal, the zone's Count is back to 0.
            Assert.Equal(0, domain.GetZone(1).Count);
        }

        [Fact]
        public void MoverHitsASolidWallAheadButNotBehind()
        {
            IApplicationDomain domain = NewDomain();
            StateObject wall = Thing(1, 3, 100, 50, size: 20, solid: true);
            domain.AddStateObject(wall);

            // A 10 by 10 mover at (50,50) sweeping 60 units along +x reaches the solid wall at x =
            // 100; along −x it moves away and hits nothing.
            Assert.Equal(new[] { wall }, domain.GetCollisionItems(1, new Quadrilateral(0, 0, 10, 10), new Vector2F(50, 50), new Vector2F(1, 0), 60));
            Assert.Empty(domain.GetCollisionItems(1, new Quadrilateral(0, 0, 10, 10), new Vector2F(50, 50), new Vector2F(-1, 0), 60));
        }

        [Fact]
        public void NonSolidObjectIsNeverHit()
        {
            IApplicationDomain domain = NewDomain();
            domain.AddStateObject(Thing(1, 3, 100, 50, size: 20));

            // Same geometry as the hit case, but IsSolid is false.
            Assert.Empty(domain.GetCollisionItems(1, new Quadrilateral(0, 0, 10, 10), new Vector2F(50, 50), new Vector2F(1, 0), 60));
        }

        [Fact]
        public void SlantedPathHitsTheWallOnItsLine()
        {
            IApplicationDomain domain = NewDomain();
            StateObject wall = Thing(1, 3, 100, 100, size: 20, solid: true);
            domain.AddStateObject(wall);

            // (0.7, 0.7) is a diagonal of length about 0.99, not exactly a unit vector, pointing
            // from (50,50) toward the wall at (100,100).
            Assert.Equal(new[] { wall }, domain.GetCollisionItems(1, new Quadrilateral(0, 0, 10, 10), new Vector2F(50, 50), new Vector2F(0.7f, 0.7f), 60));
        }
    }

    /// <summary>
    /// A started VelnovioServer: the domain tick (entity updates, handler plug-ins, the built-in
    /// domain request and a client leaving), the server's statistics, and stopping it.
    /// </summary>
    public class DomainTickServerTests
    {
        /// <summary>
        /// Puts a message on the domain's internal queue as if a client had sent it, always with
        /// time 0.
        /// </summary>
        private static void Send(IApplicationDomain domain, byte messageClass, short messageType, ClientInfo clientInfo, object payload = null)
        {
            domain.AddInternalMessage(new ServerMessage(0f, messageClass, messageType, clientInfo) { Payload = payload });
        }

        /// <summary>
        /// Queues an application domain request for a fresh client and waits until the tick has
        /// joined it, so every message queued before has been handled.
        /// </summary>
        private static void Drain(IApplicationDomain domain)
        {
            // ApplicationDomainId 0 means the marker has no domain yet, so the request can join
            // it; reading 9 shows the tick has handled it.
            ClientInfo marker = new ClientInfo("marker", 0, 0, 0);
            // The same class 250, type 32424 request used in DomainRequestJoinsAClient..., with
            // the domain id as a short payload.
            Send(domain, 250, 32424, marker, (short)9);
            Assert.True(TestServer.Eventually(() => marker.ApplicationDomainId == 9));
        }

        [Fact]
        public void TickRunsInitializeBeforeEachUpdateAndSendsWhatUpdateReturns()
        {
            using (TestServer server = new TestServer(false))
            {
                GameNetwork client = server.Connect();
                // The entity belongs to the connected client's session, so its type-40 reply is
                // routed to that client.
                TickEntity entity = new TickEntity(client.SessionId, 1, 10, 500, 500) { ReplyType = 40 };
                server.Domain.AddStateObject(entity);

                ClientNetMessage message = TestServer.WaitFor(client, 40);
                Assert.NotNull(message);
                Assert.Equal((byte)251, message.MessageClass);
                Assert.Equal("tick", message.Data);
                // Waits for at least three updates, so UpdatesWithoutInitialize staying 0 shows an
                // Initialize before each of several updates.
                Assert.True(TestServer.Eventually(() => entity.Updates >= 3));
                Assert.Equal(0, entity.UpdatesWithoutInitialize);
            }
        }

        [Fact]
        public void TickUpdatesMoreThanTenEntitiesInTurnThoughOneThrows()
        {
            using (TestServer server = new TestServer(false))
            {
                // Twelve type-10 entities of client 0, at x = 40, 80, … 480.
                List<TickEntity> entities = Enumerable.Range(1, 12).Select(i => new TickEntity(0, i, 10, 40 * i, 100)).ToList();
                foreach (TickEntity entity in entities) server.Domain.AddStateObject(entity);
                // The thirteenth throws on every Update; each of the others must still reach two
                // updates, so one failure stops neither the tick nor the rest.
                server.Domain.AddStateObject(new TickEntity(0, 13, 10, 600, 100) { Throws = true });

                Assert.True(TestServer.Eventually(() => entities.All(e => e.Updates >= 2)));
            }
        }

        [Fact]
        public void LoadedHandlersTakeTheirExactTypeAndTheWildcardTakesOtherTypes()
        {
            using (TestServer server = new TestServer(true))
            {
                ClientInfo sender = new ClientInfo("p", 0, 0, 1);
                // With handlers loaded, type 7 is expected to create object (7, 98) and type 8,
                // taken by the wildcard, object (8, 99), as the checks below require.
                Send(server.Domain, 251, 7, sender);
                Send(server.Domain, 251, 8, sender);
                Drain(server.Domain);

                Assert.NotNull(server.Domain.GetStateObject(7, 98));
                Assert.Null(server.Domain.GetStateObject(7, 99));
                Assert.NotNull(server.Domain.GetStateObject(8, 99));
                Assert.Null(server.Domain.GetStateObject(8, 98));
            }
        }

        [Fact]
        public void WithoutHandlersMessagesAddNothing()
        {
            using (TestServer server = new TestServer(false))
            {
                ClientInfo sender = new ClientInfo("p", 0, 0, 1);
                Send(server.Domain, 251, 7, sender);
                Send(server.Domain, 251, 8, sender);
                Drain(server.Domain);

                // Zone 1 stays empty when no handler is loaded.
                Assert.Empty(server.Domain.QueryAllStateObjects(1));
            }
        }

        [Fact]
        public void DomainRequestJoinsAClientWithoutDomainAndLeavesAJoinedOneAlone()
        {
            using (TestServer server = new TestServer(false))
            {
                ClientInfo client = new ClientInfo("p", 0, 0, 0);
                // The client starts with domain 0, so this request with payload 1 joins it.
                Send(server.Domain, 250, 32424, client, (short)1);
                Assert.True(TestServer.Eventually(() => client.ApplicationDomainId == 1));

                // A second request for domain 2; after Drain, the client still reads 1.
                Send(server.Domain, 250, 32424, client, (short)2);
                Drain(server.Domain);
                Assert.Equal(1, client.ApplicationDomainId);
            }
        }

        [Fact]
        public void AClientThatLeavesIsRemovedFromItsDomainAndTheOthersOfItsTypeAreTold()
        {
            using (TestServer server = new TestServer(true))
            {
                GameNetwork alice = server.LogIn("alice");
                GameNetwork dave = server.LogIn("dave");
                foreach (GameNetwork client in new[] { alice, dave })
                {
                    // Each client joins domain 1 and waits for the ApplicationDomainJoined reply
                    // before going on.
                    client.SendApplicationDomainRequest(1);
                    Assert.NotNull(TestServer.WaitFor(client, (short)MessageTypes32.ApplicationDomainJoined));
                }
                // Both players are type-20 entities tied to their clients' session ids.
                TickEntity playerA = new TickEntity(alice.SessionId, 1, 20, 100, 100);
                TickEntity playerD = new TickEntity(dave.SessionId, 2, 20, 200, 200);
                server.Domain.AddStateObject(playerA);
                server.Domain.AddStateObject(playerD);

                // After Alice's client stops, Dave gets type 32413 carrying a ClientDisconnectInfo
                // for id 1 and type 20, her entity is gone, and Dave's own stays.
                alice.Stop();

                ClientNetMessage notice = TestServer.WaitFor(dave, 32413);
                Assert.NotNull(notice);
                ClientDisconnectInfo info = Assert.IsType<ClientDisconnectInfo>(notice.Data);
                Assert.Equal(1, info.StateObjectId);
                Assert.Equal((byte)20, info.StateObjectType);
                Assert.Null(server.Domain.GetStateObject(1, 20));
                Assert.Same(playerD, server.Domain.GetStateObject(2, 20));
            }
        }

        [Fact]
        public void AStoppedDomainAndServerStartAgain()
        {
            // Disposing a VelnovioServer that was never started must not throw.
            new VelnovioServer().Dispose();
            using (TestServer server = new TestServer(false))
            {
                ApplicationDomain domain = (ApplicationDomain)server.Domain;
                // Stop then Start on the same domain; a new entity reaching two updates shows the
                // tick running again.
                domain.Stop();
                domain.Start();
                TickEntity entity = new TickEntity(0, 1, 10, 500, 500);
                domain.AddStateObject(entity);
                Assert.True(TestServer.Eventually(() => entity.Updates >= 2));

                server.Server.StopServer();
                // Restarts on the same TCP and UDP ports, and a fresh client must then get the
                // domain list.
                server.Server.StartServer("127.0.0.1", server.TcpPort, server.UdpPort);
                GameNetwork client = server.Connect();
                client.SendApplicationDomainListRequest();
                Assert.NotNull(TestServer.WaitFor(client, (short)MessageTypes32.AppDomainInformationList));
            }
        }

        [Fact]
        public void StoppingWhileAClientSendsLeavesNoUnhandledException()
        {
            // The child program sits next to the test assembly; CodeBase is a URI, so LocalPath
            // turns it into a file path.
            string program = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TestServer).Assembly.CodeBase).LocalPath), "Velnovio.Tests.ServerStop.exe");
            using (Process process = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Stderr is read to the end before WaitForExit, so a full pipe cannot stall the
                // child while the test waits.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails with the child's stderr as the message.
                Assert.True(process.ExitCode == 0, errors);
            }
        }

        [Fact]
        public void StatisticsListTheDomainsAndTheTransceiverOnceStarted()
        {
            using (TestServer unstarted = new TestServer(false, start: false))
            {
                StatisticList idle = unstarted.Server.GetStatistics();
                // Before start, only the login group exists.
                Assert.Equal(new[] { "Login Server Statistics" }, idle.StatisticGroups.Select(g => g.Name));
            }

            using (TestServer server = new TestServer(false))
            {
                StatisticList stats = server.Server.GetStatistics();

                // Once started, the transceiver group comes second.
                Assert.Equal(new[] { "Login Server Statistics", "Client Server Transceiver" }, stats.StatisticGroups.Select(g => g.Name));
                // The domain statistics are one string under this key, searched for the domain
                // name and both ports.
                string domains = stats.StatisticGroups[0].Statistics.Single(s => s.Key == "Application Gateway Server Stats").Value;
                Assert.Contains("TestDomain (domain 1)", domains);
                Assert.Contains("TCP " + server.TcpPort + " UDP " + server.UdpPort, domains);
                Assert.Contains(new KeyValuePair<string, string>("Server Name", "VelnovioServer"), stats.StatisticGroups[1].Statistics);
            }
        }
    }

    /// <summary>
    /// The server's small building blocks: GlobalCache, ObjectPool, and the ordering of
    /// ServerMessageKey and ServerMessage.
    /// </summary>
    public class BuildingBlockServerTests
    {
        private static string UniqueKey()
        {
            // The Guid keeps keys from other tests or runs apart in the cache GetCache returns.
            return "ServerTests." + Guid.NewGuid();
        }

        [Fact]
        public void CacheAddKeepsTheFirstInitTimeAndUpdateResetsIt()
        {
            GlobalCache cache = GlobalCache.GetCache();
            string key = UniqueKey();
            cache.AddValue(key, "a");
            DateTime first = cache.GetInitTime(key);
            // The 20 ms pauses make the init times differ measurably from one step to the next.
            Thread.Sleep(20);

            // AddValue on an existing key replaces the value but keeps the first init time.
            cache.AddValue(key, "b");
            Assert.Equal("b", cache.GetValue(key));
            Assert.Equal(first, cache.GetInitTime(key));

            Thread.Sleep(20);
            // UpdateValue, by contrast, also resets the init time to a later one.
            cache.UpdateValue(key, "c");
            Assert.Equal("c", cache.GetValue(key));
            Assert.True(cache.GetInitTime(key) > first);
        }

        [Fact]
        public void CacheMissingKeyGivesNullAndMinValueAndUpdateDoesNotAddIt()
        {
            GlobalCache cache = GlobalCache.GetCache();
            string key = UniqueKey();

            // UpdateValue on a missing key adds nothing, and reads then give null and
            // DateTime.MinValue rather than throwing.
            cache.UpdateValue(key, "x");
            Assert.False(cache.HasCache(key));
            Assert.Null(cache.GetValue(key));
            Assert.Equal(DateTime.MinValue, cache.GetInitTime(key));

            // Adding and then removing the key leaves the same results as never adding it.
            cache.AddValue(key, "y");
            cache.RemoveValue(key);
            Assert.False(cache.HasCache(key));
            Assert.Null(cache.GetValue(key));
            Assert.Equal(DateTime.MinValue, cache.GetInitTime(key));
        }

        [Fact]
        public void PoolIgnoresNameCaseAndHandsOutThePooledInstanceBeforeBuildingOne()
        {
            ObjectPool<object> pool = new ObjectPool<object>();
            StringBuilder pooled = new StringBuilder("pooled");
            // Registered as "Builder"; the lookups below use other letter cases.
            pool.AddObjectToPool(pooled, "Builder");

            Assert.True(pool.ObjectExists("BUILDER"));
            // The first get hands out the pooled instance itself; the next gives a different,
            // newly built StringBuilder.
            Assert.Same(pooled, pool.GetObjectFromPool("builder"));
            object built = pool.GetObjectFromPool("BuIlDeR");
            Assert.IsType<StringBuilder>(built);
            Assert.NotSame(pooled, built);

            Assert.False(pool.ObjectExists("unknown"));
            // An unknown name gives null rather than throwing.
            Assert.Null(pool.GetObjectFromPool("unknown"));
        }

        [Fact]
        public void MessageKeysSortByTimeThenIdAndAreEqualWhenBothMatch()
        {
            ServerMessageKey late9 = new ServerMessageKey(9, 2f);
            ServerMessageKey late2 = new ServerMessageKey(2, 2f);
            ServerMessageKey early9 = new ServerMessageKey(9, 1f);
            List<ServerMessageKey> keys = new List<ServerMessageKey> { late9, late2, early9 };
            keys.Sort();

            // Time decides first, so early9 (1f) precedes both 2f keys, which tie on time and then
            // sort by id, 2 before 9.
            Assert.Equal(new[] { early9, late2, late9 }, keys);
            ServerMessageKey copy = new ServerMessageKey(9, 2f);
            // Same id and time gives CompareTo 0, Equals true and equal hash codes; a different id
            // or time is not equal.
            Assert.Equal(0, late9.CompareTo(copy));
            Assert.True(late9.Equals(copy));
            Assert.Equal(late9.GetHashCode(), copy.GetHashCode());
            Assert.False(late9.Equals(late2));
            Assert.False(late9.Equals(early9));
        }

        [Fact]
        public void MessagesSortByTimeThenClassThenType()
        {
            ServerMessage later = new ServerMessage(2f, 250, 1);
            ServerMessage class251 = new ServerMessage(1f, 251, 0);
            ServerMessage type9 = new ServerMessage(1f, 250, 9);
            ServerMessage type3 = new ServerMessage(1f, 250, 3);
            List<ServerMessage> messages = new List<ServerMessage> { later, class251, type9, type3 };
            messages.Sort();

            // 1f sorts before 2f; within 1f, class 250 comes before 251; within class 250, type 3
            // comes before type 9.
            Assert.Equal(new[] { type3, type9, class251, later }, messages);
            // The payload takes no part in the ordering.
            Assert.Equal(0, type3.CompareTo(new ServerMessage(1f, 250, 3) { Payload = "other" }));
        }
    }
}
