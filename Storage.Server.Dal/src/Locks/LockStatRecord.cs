/*
 * Carries the lock state of one entity together with its scheduling data, so a single read gives
 * who holds the lock, whether that holder is alive, and when the next run is allowed.
 */
using Storage.Server.Dal.Locks.Entities;

namespace Storage.Server.Dal.Locks;

/// <summary>
/// Одна строка из v_lock_stat: состояние блокировки по одному (EntityType, EntityId)
/// плюс метаданные последнего запуска.
/// </summary>
public sealed class LockStatRecord
{
    public int EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? Aspect { get; set; }
    public LockKind Kind { get; set; }

    public DateTime? LockedUntil { get; set; }
    public Guid? ReservationId { get; set; }
    public int? LockOwnerType { get; set; }
    public Guid? LockOwnerId { get; set; }
    public DateTime? LockAcquiredAt { get; set; }
    public bool IsOwnerAlive { get; set; }

    public DateTime? LastRunAt { get; set; }
    public TimeSpan? MinInterval { get; set; }
    public DateTime? NextAllowedAt { get; set; }
    public string? Description { get; set; }
}
