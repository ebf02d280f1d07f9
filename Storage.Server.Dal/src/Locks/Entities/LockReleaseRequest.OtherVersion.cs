namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Запрос на освобождение блокировки.
/// </summary>
public sealed class LockReleaseRequest
{
    /// <summary>
    /// Together with EntityId this picks the lock row to release.
    /// </summary>
    public int EntityType { get; set; }

    public string EntityId { get; set; } = null!;

    /// <summary>
    /// Идентификатор резервирования; блокировка снимается только при совпадении.
    /// </summary>
    public Guid ReservationId { get; set; }
}
