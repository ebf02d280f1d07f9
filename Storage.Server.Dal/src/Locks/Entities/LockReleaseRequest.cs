namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Request to release a previously acquired lock.
/// </summary>
public sealed class LockReleaseRequest
{
    /// <summary>The entity this lock applies to.</summary>
    public int EntityType { get; set; }

    /// <summary>The entity instance identifier.</summary>
    public string EntityId { get; set; } = null!;

    /// <summary>Reservation token of the lock.</summary>
    public Guid ReservationId { get; set; }

    /// <summary>Which aspect to release.</summary>
    public string Aspect { get; set; } = null!;
}
