namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

/// <summary>
/// DTO сущности, на которую оформлена подписка.
/// </summary>
public sealed class SubscribedEntityDto
{
    /// <summary>
    /// Идентификатор подписанной сущности.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип подписанной сущности.
    /// </summary>
    public EntityTypes EntityType { get; set; }
}
