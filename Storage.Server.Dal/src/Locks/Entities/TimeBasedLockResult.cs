namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Outcome of a time-based lock attempt.
/// </summary>
/// <param name="Acquired">
/// <see langword="true"/> when the caller now owns the lock.
/// </param>
/// <param name="NextAllowedAt">
/// The next time the caller may attempt, if known.
/// </param>
/// <param name="TimeUntilNextAllowed">
/// Time left until the next attempt is allowed, if known.
/// </param>
public sealed record TimeBasedLockResult(
    bool Acquired,
    DateTime? NextAllowedAt,
    TimeSpan? TimeUntilNextAllowed);
