namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// One subscribed entity the owner lost access to, and when the access ended (UTC).
/// </summary>
public sealed class EntityEventsSubscriptionEndedItem
{
    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Name of the entity, or the "deleted" text when it no longer exists.
    /// </summary>
    public string EntityName { get; set; }

    public DateTime EndedAt { get; set; }
}
