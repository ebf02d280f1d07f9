namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// One entity of a subscription digest: which entity changed and how many changes it had in the
/// period.
/// </summary>
public sealed class EntityEventsSubscriptionDigestItem
{
    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Name of the entity, or the "deleted" text when it no longer exists.
    /// </summary>
    public string EntityName { get; set; }

    public int EventsCount { get; set; }
}
