namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Результат попытки освобождения блокировки.
/// </summary>
public sealed class LockReleaseResult
{
    /// <summary>
    /// Released, NotOwned or AlreadyReleased; callers branch on this, not on an exception.
    /// </summary>
    public LockReleaseOutcome Outcome { get; set; }
}
