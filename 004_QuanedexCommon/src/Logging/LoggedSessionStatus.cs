namespace Quanedex.Common.Logging
{
    /// <summary>
    /// The states of a logged session, in the order they are reached.
    /// </summary>
    public enum LoggedSessionStatus
    {
        Registered,
        Open,
        DisposeCalled,
        Disposed
    }
}
