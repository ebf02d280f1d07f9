namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Outcome of a lock release.
/// </summary>
public sealed class LockReleaseResult
{
    /// <summary>
    /// Outcome is fixed at construction and has no setter.
    /// </summary>
    public LockReleaseResult(LockReleaseOutcome outcome)
    {
        Outcome = outcome;
    }

    public LockReleaseOutcome Outcome { get; }
}
