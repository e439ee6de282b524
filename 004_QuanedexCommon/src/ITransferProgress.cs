namespace Quanedex.Common;

/// <summary>
/// Progress of a transfer: the bytes done so far and the current rate in KB/s.
/// </summary>
public interface ITransferProgress
{
    void Init(long maxsize);

    void SetProgress(long size, int rate);

    void ReconnectMsg();

    bool Initialized { get; }
}
