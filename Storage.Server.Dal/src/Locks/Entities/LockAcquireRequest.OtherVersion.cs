namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Запрос на захват блокировки сущности.
/// </summary>
public sealed class LockAcquireRequest
{
    /// <summary>
    /// Built once per attempt; all fields are fixed at construction.
    /// </summary>
    public LockAcquireRequest(int entityType, string entityId, TimeSpan lockDuration, int processType, Guid processKey, string? description)
    {
        EntityType = entityType;
        EntityId = entityId;
        // How long the lock is held once it is acquired.
        LockDuration = lockDuration;
        ProcessType = processType;
        // ProcessKey is the process GUID, not the reservation token returned after a successful
        // acquire.
        ProcessKey = processKey;
        // Description has no setter, so object initializers cannot change it.
        Description = description;
    }

    /// <summary>
    /// Тип сущности (личное пространство / раздел / мероприятие).
    /// </summary>
    public int EntityType { get; init; }

    /// <summary>
    /// Идентификатор сущности.
    /// </summary>
    public string EntityId { get; init; }

    /// <summary>
    /// Длительность блокировки.
    /// </summary>
    public TimeSpan LockDuration { get; init; }

    /// <summary>
    /// Тип процесса-владельца блокировки (<see cref="Storage.Server.Contracts.Locks.ProcessType"/>).
    /// </summary>
    public int ProcessType { get; init; }

    /// <summary>
    /// Идентификатор процесса-владельца блокировки (GUID).
    /// </summary>
    public Guid ProcessKey { get; init; }

    /// <summary>
    /// Описание блокировки.
    /// </summary>
    public string? Description { get; }
}
