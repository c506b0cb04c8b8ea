namespace Velnovio.Network
{
    /// <summary>
    /// What an INetMessage read from a TCP or UDP server holds.
    /// </summary>
    public enum NetMessageType
    {
        Data,
        Debug,
        VerboseDebug,
        Info,
        Warning,
        Error,
        ConnectionApproval,
        StatusChanged,
        Connect,
        Disconnect
    }
}
