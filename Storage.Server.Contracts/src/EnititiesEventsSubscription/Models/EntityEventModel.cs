namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Событие сущности (архивы и календари).
/// </summary>
public sealed class EntityEventModel
{
    /// <summary>
    /// Идентификатор события сущности.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор действия, которое привело к появлению записи события сущности.
    /// </summary>
    public long ActionId { get; set; }

    /// <summary>
    /// Идентификатор сущности из колонных таблиц для календарей и архивов.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип сущности категории почты-задачи-календари: архив или календарь.
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Тип события, зарегистрированный в журнале изменений.
    /// </summary>
    public int EventType { get; set; }

    /// <summary>
    /// Дата создания записи события сущности.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
