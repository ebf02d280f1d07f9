using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Locks;

/// <summary>
/// One cached lock of this process on <c>(EntityType, EntityId, Aspect)</c>: the reservation it
/// holds in the store, its state, and the refusal remembered when another owner holds it.
/// <see cref="Sync"/> guards the fields; <see cref="Lock"/> lets one caller at a time go to the
/// store for this key.
/// </summary>
public sealed class CachedLockEntry
{
    public CachedLockEntry(int entityType, string entityId, string aspect)
    {
        EntityType = entityType;
        EntityId = entityId;
        Aspect = aspect;
    }

    public int EntityType { get; }

    public string EntityId { get; }

    public string Aspect { get; }

    /// <summary>Guards the fields of the entry.</summary>
    public object Sync { get; } = new();

    /// <summary>One store round trip at a time for this key.</summary>
    public SemaphoreSlim Lock { get; } = new(1, 1);

    public CachedLockState State { get; set; } = CachedLockState.None;

    /// <summary>Reservation held in the store; renewed and released by it.</summary>
    public Guid ReservationId { get; set; }

    /// <summary>
    /// When the held lock runs out, or, after a refusal, when the store is asked again.
    /// </summary>
    public DateTime LockedUntilUtc { get; set; }

    /// <summary>Set while the entry is Idle: the time it became Idle.</summary>
    public DateTime? IdleSinceUtc { get; set; }

    /// <summary>The store refused the lock because another owner holds it.</summary>
    public bool LockedByAnother { get; set; }

    /// <summary>The store did not renew the reservation; the entry is being evicted.</summary>
    public bool Lost { get; set; }

    public string? Description { get; set; }

    /// <summary>Told <c>(entityType, entityId)</c> when the entry is evicted.</summary>
    public Func<int, string, CancellationToken, Task> OnEvict { get; set; }
}
