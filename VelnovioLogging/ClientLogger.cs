namespace Velnovio.Logging
{
    /// <summary>
    /// The logger handed to client code through LoggerModule's "ClientLogger" binding. It writes
    /// through the same log4net logger as Logger, whose ILog is shared with subclasses.
    /// </summary>
    public class ClientLogger : Logger
    {
    }
}
