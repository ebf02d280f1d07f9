namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Сущность, на которую оформлена подписка.
/// </summary>
public sealed class SubscribedEntityModel
{
    /// <summary>
    /// Идентификатор подписки.
    /// </summary>
    public long SubscriptionId { get; set; }

    /// <summary>
    /// Идентификатор сущности из колонных таблиц для календарей и архивов.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип сущности категории почты-задачи-календари: архив или календарь.
    /// </summary>
    public EntityTypes EntityType { get; set; }
}
