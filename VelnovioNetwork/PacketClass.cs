namespace Velnovio.Network
{
    /// <summary>
    /// Class 250 carries the built-in system and login messages, class 251 the game's own.
    /// </summary>
    public enum PacketClass : byte
    {
        ClassSystem = 250,
        ClassApplication = 251
    }
}
