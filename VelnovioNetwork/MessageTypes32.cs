namespace Velnovio.Network
{
    /// <summary>
    /// Message types of class 250 that the client reports to the game.
    /// </summary>
    public enum MessageTypes32 : short
    {
        LoginFailed = 32408,
        SessionAuthenticated = 32411,
        MessageException = 32414,
        SessionDisconnected = 32415,
        JoinPendUDPGroup = 32416,
        UnableToReconnectToServer = 32417,
        UnableToReestablishSessionState = 32418,
        SessionIdNotFound = 32420,
        PacketProcessEvent = 32421,
        AppDomainInformationList = 32423,
        ApplicationDomainJoined = 32425,
        UnableToJoinApplication = 32426
    }
}
