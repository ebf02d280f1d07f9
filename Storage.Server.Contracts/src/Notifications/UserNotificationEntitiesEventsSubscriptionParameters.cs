using Storage.Server.Contracts.EnititiesEventsSubscription;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления по подписке на предоставление ограниченного доступа  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationEntitiesEventsSubscriptionParameters : UserNotificationParametersBase
{
    /// <summary> Id подписки </summary>
    public long SubscriptionId { get; set; }

    /// <summary> Период отчёта </summary>
    public EntitiesEventsSubsctiptionNotificationPeriods Period { get; set; }

    /// <summary> Ограниченнные сущности предоставленные в подписке  </summary>
    /// <remarks> Может быть несколько объектов с одной сущностью в разных состояниях (<see cref="EntityEventsSubscriptionEntityEventType"/>) </remarks>
    public ICollection<EntityEventsSubscriptionDigestItem> Items { get; set; }

    /// <summary> Идентификатор документа отчёта </summary>
    public long? ReportDocumentId { get; set; }

    /// <summary> Наименование отчёта  </summary>
    public string? ReportName { get; set; }
}
