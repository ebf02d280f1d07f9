namespace Storage.Server.Contracts.EnititiesEventsSubscription.Messages;

/// <summary>
/// Сообщение с пакетом идентификаторов записей подписок на события сущностей.
/// </summary>
public sealed class MonthlySubscriptionsBatchMessage
{
    /// <summary>
    /// Идентификаторы записей таблицы entities_events_subscriptions для пакетной обработки.
    /// </summary>
    public List<long> SubscriptionIds { get; set; }
}
