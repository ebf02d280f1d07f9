namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

/// <summary>
/// DTO для добавления сущностей к одной или нескольким принадлежащим пользователю подпискам.
/// </summary>
public sealed class AddEntitiesToSubscriptionsRequestDto
{
    /// <summary>
    /// Идентификаторы подписок, к которым нужно добавить переданные сущности.
    /// </summary>
    public ICollection<long> SubscriptionIds { get; set; }

    /// <summary>
    /// Сущности, которые необходимо добавить к выбранным подпискам.
    /// </summary>
    public ICollection<SubscribedEntityDto> Entities { get; set; }
}
