namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Links a subscription to one entity, identified by id and entity type.
/// </summary>
public sealed class SubscribedEntityModel
{
    public long SubscriptionId { get; set; }

    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }
}
