/*
 * Reports how a lock acquisition ended through four factory methods, one per outcome. Acquired and
 * LockedByAnother carry the current lock record, NotOurTurn carries only the two round numbers,
 * and NotFound carries none of the optional data.
 */
namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Outcome of a lock acquisition attempt.
/// </summary>
public sealed record LockAcquireResult(
    LockAcquireOutcome Outcome,
    LockStatRecord? Lock = null,
    int? OurRound = null,
    int? MinRound = null)
{
    public static LockAcquireResult Acquired(LockStatRecord current) => new(LockAcquireOutcome.Acquired, current);
    public static LockAcquireResult LockedByAnother(LockStatRecord current) => new(LockAcquireOutcome.LockedByAnother, current);
    /// <summary>
    /// For example, NotOurTurn(3, 1) gives OurRound 3 and MinRound 1 with Lock left null.
    /// </summary>
    public static LockAcquireResult NotOurTurn(int ourRound, int minRound) => new(LockAcquireOutcome.NotOurTurn, null, ourRound, minRound);
    public static LockAcquireResult NotFound() => new(LockAcquireOutcome.NotFound);
}
