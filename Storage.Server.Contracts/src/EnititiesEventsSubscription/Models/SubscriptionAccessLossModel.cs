namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Событие потери доступа пользователя к подписанной сущности.
/// </summary>
public sealed class SubscriptionAccessLossModel
{
    /// <summary>
    /// Идентификатор подписки из таблицы entities_events_subscriptions.
    /// </summary>
    public long SubscriptionId { get; set; }

    /// <summary>
    /// Идентификатор записи события сущности из таблицы entities_events.
    /// </summary>
    public long EventId { get; set; }

    /// <summary>
    /// Идентификатор сущности из колонных таблиц для календарей и архивов.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип сущности категории почты-задачи-календари: архив или календарь.
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Дата создания события, после которого может быть отправлено уведомление.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
