// Stands in for the Lidgren.Network library (not served by any package registry here).
// A small replacement written for this project; it mirrors only the parts of the API the project uses.

namespace Lidgren.Network
{
    /// <summary>
    /// How a message should be delivered. This replacement sends every message as one
    /// plain UDP datagram whatever the method (no acks, resends or ordering).
    /// </summary>
    public enum NetDeliveryMethod : byte
    {
        Unknown = 0,
        Unreliable = 1,
        ReliableUnordered = 2,
        ReliableOrdered = 3
    }

    /// <summary>Life cycle state of a <see cref="NetPeer"/>.</summary>
    public enum NetPeerStatus
    {
        NotRunning,
        Starting,
        Running,
        ShutdownRequested
    }

    /// <summary>Life cycle state of a <see cref="NetConnection"/>.</summary>
    public enum NetConnectionStatus
    {
        None,
        InitiatedConnect,
        RespondedAwaitingApproval,
        Connected,
        Disconnecting,
        Disconnected
    }

    /// <summary>What a <see cref="NetIncomingMessage"/> carries.</summary>
    public enum NetIncomingMessageType
    {
        Error,
        /// <summary>Body: the new status as a byte, then a reason string.</summary>
        StatusChanged,
        /// <summary>A remote peer asks to connect; answer with Approve() or Deny() on the sender connection.</summary>
        ConnectionApproval,
        /// <summary>Application data sent by a connected remote peer.</summary>
        Data,
        DebugMessage,
        VerboseDebugMessage,
        WarningMessage,
        ErrorMessage
    }
}
