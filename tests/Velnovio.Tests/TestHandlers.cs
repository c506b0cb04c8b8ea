using Lidgren.Network;
using Velnovio.Logging;
using Velnovio.Math;
using Velnovio.Network;
using Velnovio.Server.DataStructures;
using Velnovio.Server.Network;

namespace Velnovio.Tests
{
    /// <summary>
    /// Handler plug-ins for the tests. TestServer copies this assembly to the folder that
    /// EventDeployPath names, where the application domains load them like a game's handlers.
    /// </summary>
    public abstract class TestHandler : IServerEventHandler
    {
        public const string Password = "secret";

        public abstract byte MessageClassHandled { get; }
        public abstract short MessageTypeIDHandled { get; }
        public abstract void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain);

        protected static void Reply(ServerMessage message, IApplicationDomain applicationDomain, byte messageClass, short messageType, object payload, bool useUdp = false)
        {
            ServerMessage reply = new ServerMessage((float)NetTime.Now, messageClass, messageType);
            reply.TargetId = message.SourceId;
            reply.Payload = payload;
            reply.UseUdp = useUdp;
            applicationDomain.AddOutgoingMessage(reply);
        }
    }

    /// <summary>Answers a login request (250 32408) with the login response (32409).</summary>
    public class LoginRequestHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 250; } }
        public override short MessageTypeIDHandled { get { return 32408; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            Reply(message, applicationDomain, 250, 32409, null);
        }
    }

    /// <summary>
    /// Checks the password hash (250 32410) against the TCP token: success (32411) and the UDP
    /// invitation (32416), or login failed (32408).
    /// </summary>
    public class LoginResponseHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 250; } }
        public override short MessageTypeIDHandled { get { return 32410; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            if ((string)message.Payload == NetworkUtility.OneWayHash(Password, message.ClientInfo.GetToken(false)))
            {
                Reply(message, applicationDomain, 250, 32411, null);
                Reply(message, applicationDomain, 250, 32416, null);
            }
            else
            {
                Reply(message, applicationDomain, 250, 32408, "Wrong password.");
            }
        }
    }

    /// <summary>Answers the character list request (251 0) with the user's name.</summary>
    public class CharacterListHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 251; } }
        public override short MessageTypeIDHandled { get { return 0; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            Reply(message, applicationDomain, 251, 0, "Characters of " + message.ClientInfo.UserName);
        }
    }

    /// <summary>Echoes 251 5 back over UDP, naming the transport it came by.</summary>
    public class UdpEchoHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 251; } }
        public override short MessageTypeIDHandled { get { return 5; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            Reply(message, applicationDomain, 251, 5, message.Payload + (message.IsSourceChannelUDP ? " by UDP" : " by TCP"), true);
        }
    }

    /// <summary>Marks 251 7 by adding a state object of type 98 with the message type as id.</summary>
    public class ExactTypeHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 251; } }
        public override short MessageTypeIDHandled { get { return 7; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            applicationDomain.AddStateObject(new StateObject(message.MessageType, 98, 1, new Vector3F(500, 500, 0), new Quadrilateral(0, 0, 2, 2)));
        }
    }

    /// <summary>Marks any other type of class 251 with a state object of type 99.</summary>
    public class WildcardHandler : TestHandler
    {
        public override byte MessageClassHandled { get { return 251; } }
        public override short MessageTypeIDHandled { get { return -1; } }

        public override void HandleMessage(ServerMessage message, ILogger logger, IApplicationDomain applicationDomain)
        {
            applicationDomain.AddStateObject(new StateObject(message.MessageType, 99, 1, new Vector3F(500, 500, 0), new Quadrilateral(0, 0, 2, 2)));
        }
    }
}
