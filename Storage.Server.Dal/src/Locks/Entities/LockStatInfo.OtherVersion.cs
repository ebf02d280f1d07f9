namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Snapshot of a lock state row.
/// </summary>
public sealed class LockStatInfo
{
    /// <summary>The entity this lock applies to.</summary>
    public int EntityType { get; set; }

    /// <summary>The entity instance identifier.</summary>
    public string EntityId { get; set; } = null!;

    /// <summary>Time of the most recent update.</summary>
    public DateTime LastUpdated { get; set; }

    /// <summary>Minimum gap between updates.</summary>
    public TimeSpan MinUpdateInterval { get; set; }

    /// <summary>Held-until time if a lock is currently held; otherwise <c>null</c>.</summary>
    public DateTime? LockedUntil { get; set; }

    /// <summary>The reservation token, if held.</summary>
    public Guid? ReservationId { get; set; }

    /// <summary>Which process type currently holds the lock.</summary>
    public int? LockOwnerType { get; set; }

    /// <summary>Which process instance currently holds the lock.</summary>
    public string? LockOwnerId { get; set; }

    /// <summary>Free-form owner information.</summary>
    public string? LockOwnerInfo { get; set; }

    /// <summary>When the lock was acquired.</summary>
    public DateTime? LockAcquiredAt { get; set; }

    /// <summary>Number of attempts.</summary>
    public int AttemptCount { get; set; }

    /// <summary>When the lock was last attempted.</summary>
    public DateTime? LastAttempt { get; set; }
}
