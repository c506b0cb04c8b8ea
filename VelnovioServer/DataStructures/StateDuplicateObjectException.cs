namespace Velnovio.Server.DataStructures
{
    /// <summary>
    /// Thrown when a state object with the same id and type is already stored.
    /// </summary>
    public class StateDuplicateObjectException : StateDataException
    {
        public StateDuplicateObjectException(string message)
            : base(message)
        {
        }
    }
}
