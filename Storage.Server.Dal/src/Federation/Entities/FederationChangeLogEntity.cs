namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Строка журнала изменений home-сервера.
/// </summary>
public sealed class FederationChangeLogEntity
{
    /// <summary>Глобальный монотонный Id.</summary>
    public long Id { get; set; }

    /// <summary>Глобальный UID сущности.</summary>
    public Guid Uid { get; set; }

    /// <summary>Тип сущности репликации.</summary>
    public FederationEntityType EntityType { get; set; }

    /// <summary>Локальный Id сущности.</summary>
    public long? EntityId { get; set; }

    /// <summary>Действие над сущностью.</summary>
    public FederationChangeAction Action { get; set; }

    /// <summary>Версия на момент создания записи.</summary>
    public long Version { get; set; }

    /// <summary>
    /// Marks the entry as security-related.
    /// </summary>
    public bool IsSecurity { get; set; }

    /// <summary>Тенант записи; <c>null</c> — не определён.</summary>
    public long? CustomerId { get; set; }

    /// <summary>Когда запись попала в журнал (UTC).</summary>
    public DateTime OccurredAt { get; set; }
}
