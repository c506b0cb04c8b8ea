/*
 * An exception type that carries a message and, optionally, the inner exception that caused it.
 */
using System;

namespace Velnovio.Server.DataStructures
{
    public class StateDataException : Exception
    {
        /// <summary>
        /// Passes both to the base Exception, so the cause stays reachable through InnerException.
        /// </summary>
        public StateDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public StateDataException(string message)
            : base(message)
        {
        }
    }
}
