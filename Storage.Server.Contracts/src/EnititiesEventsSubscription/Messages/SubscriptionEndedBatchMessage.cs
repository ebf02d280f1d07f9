namespace Storage.Server.Contracts.EnititiesEventsSubscription.Messages;

/// <summary>
/// Сообщение с пакетом идентификаторов завершившихся записей подписок на события сущностей.
/// </summary>
public sealed class SubscriptionEndedBatchMessage
{
    /// <summary>
    /// Идентификаторы записей таблицы entities_events_subscriptions для пакетного завершения.
    /// </summary>
    public List<long> SubscriptionIds { get; set; }
}
