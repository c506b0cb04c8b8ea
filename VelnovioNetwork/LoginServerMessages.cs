namespace Velnovio.Network
{
    /// <summary>
    /// The login exchange: the class and the message types that the server and its login handler
    /// trade with a client.
    /// </summary>
    public enum LoginServerMessages
    {
        MC_LOGIN_LOGIN = 250,
        MT_LOGIN_CLIENT_RESPONSE_LOGIN_MESSAGE = 32408,
        MT_LOGIN_SERVER_LOGIN_RESPONSE = 32409,
        MT_LOGIN_CLIENT_LOGIN_RESPONSE_MESSAGE = 32410,
        MT_LOGIN_SERVER_LOGIN_SUCCESS = 32411,
        MT_LOGIN_CLIENT_DISCONNECT = 32412,
        MT_LOGIN_CLIENT_ERROR_RESPONSE = 32414,
        MT_LOGIN_SERVER_INFO_REQUEST = 32422,
        MT_LOGIN_SERVER_INFO_REQUEST_SERVER_BUSY = 32427
    }
}
