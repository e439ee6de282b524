namespace Quanedex.Common;

/// <summary>
/// Progress of a long-running step, reported in steps (SetProgress()) or as an absolute value.
/// </summary>
public interface IDProgress
{
    void Init(long maxvalue);

    void SetProgress();

    void SetProgress(long value);

    void AddProgress(long value);
}
