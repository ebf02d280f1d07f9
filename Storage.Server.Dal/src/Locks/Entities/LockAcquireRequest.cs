using Storage.Server.Contracts.Locks;

namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Request to acquire an ownership or time-based lock on an entity aspect.
/// </summary>
public sealed record LockAcquireRequest(
    int EntityType,
    string EntityId,
    string Aspect,
    LockKind Kind,
    TimeSpan LockDuration,
    TimeSpan? MinInterval,
    ProcessType ProcessType,
    Guid ProcessId,
    int RoundAllowance = 1,
    string? Description = null)
{
    /// <summary>Builds an <see cref="LockKind.Ownership"/> request.</summary>
    public static LockAcquireRequest Ownership(
        int entityType, string entityId, string aspect,
        TimeSpan lockDuration,
        ProcessType processType, Guid processId,
        int roundAllowance = 1,
        string? description = null)
        => new(entityType, entityId, aspect, LockKind.Ownership, lockDuration, null, processType, processId, roundAllowance, description);

    /// <summary>Builds a <see cref="LockKind.TimeBased"/> request.</summary>
    public static LockAcquireRequest TimeBased(
        int entityType, string entityId, string aspect,
        TimeSpan minInterval,
        ProcessType processType, Guid processId,
        string? description = null)
        => new(entityType, entityId, aspect, LockKind.TimeBased, TimeSpan.Zero, minInterval, processType, processId, 0, description);
}
