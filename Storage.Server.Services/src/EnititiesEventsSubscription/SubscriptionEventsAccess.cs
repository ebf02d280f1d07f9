/*
 * Pairs a fixed list of entity events with a set of (entity id, entity type) pairs, and answers
 * read checks by looking up that set.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Services.EnititiesEventsSubscription;

public sealed class SubscriptionEventsAccess
{
    private readonly HashSet<(long EntityId, EntityTypes EntityType)> _readableEntities;

    public SubscriptionEventsAccess(
        IReadOnlyList<EntityEventModel> events,
        HashSet<(long EntityId, EntityTypes EntityType)> readableEntities)
    {
        Events = events;
        _readableEntities = readableEntities;
    }

    public IReadOnlyList<EntityEventModel> Events { get; }

    /// <summary>
    /// A pair matches only when both the id and the type are equal, because tuple equality compares
    /// each element; the same id under another type is not readable.
    /// </summary>
    public bool IsReadable(long entityId, EntityTypes entityType) =>
        _readableEntities.Contains((entityId, entityType));
}
