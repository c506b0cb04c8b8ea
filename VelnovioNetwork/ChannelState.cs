namespace Velnovio.Network
{
    /// <summary>
    /// The login states of a channel, in the order a client passes them: a new connection is
    /// Connected, a token request moves it to LoginRequest, the login handler's answer to
    /// InProcess and its success to LoggedIn.
    /// </summary>
    public enum ChannelState
    {
        Connected,
        LoginRequest,
        InProcess,
        LoggedIn,
        Authenticating,
        PostConnect,
        LoggingOut,
        LoggedOut
    }
}
