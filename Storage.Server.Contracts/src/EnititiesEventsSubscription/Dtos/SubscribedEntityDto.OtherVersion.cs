/*
 * Identifies one subscribed entity by its id paired with its entity type.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

public sealed class SubscribedEntityDto
{
    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }
}
