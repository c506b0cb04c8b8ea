namespace Velnovio.Network
{
    /// <summary>
    /// The application server list request and its answer, in class 250.
    /// </summary>
    public enum VelnovioServerMessages
    {
        MT_APP_SERVER_LIST_REQUEST = 32422,
        MT_APP_SERVER_LIST_RESPONSE = 32423
    }
}
