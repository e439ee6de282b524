namespace Quanedex.Common
{
    /// <summary>
    /// How the Firebird database is reached: embedded in the program, on a server, as a local
    /// database file, or through a server on this machine.
    /// </summary>
    public enum DDatabaseType
    {
        Embedded,
        Server,
        LocalDatabase,
        DatabaseOverLocalServer,
    }
}
