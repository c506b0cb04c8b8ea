namespace Velnovio.Network
{
    /// <summary>
    /// Message types of class 250 that the transceivers handle themselves. Only OpTokenRequest and
    /// OpLoginParams are taken from a client that has no session id yet.
    /// </summary>
    public enum SystemOps : short
    {
        OpTokenRequest = 1,
        OpTokenResponse = 2,
        OpLoginParams = 3,
        OpAddServerConnectionRequest = 4,
        OpAddServerConnectChallenge = 5,
        OpAddServerConnectChallengeResponse = 6,
        OpAddServerConnectSuccess = 7,
        OpAddServerConnectFailed = 8,
        OpLoginRequest = 32408,
        OpLogoutResponse = 32412,
        OpKeepAlive = 32419
    }
}
