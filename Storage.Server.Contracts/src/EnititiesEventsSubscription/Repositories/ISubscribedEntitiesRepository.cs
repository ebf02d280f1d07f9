/*
 * Contract for the entities held in subscriptions. It covers upsert and lookup by subscription, by
 * entity or by owners. Removal works at four scopes, from one row up to all subscriptions.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface ISubscribedEntitiesRepository
{
    SubscribedEntityModel UpsertSubscribedEntity(SubscribedEntityModel subscriptionModel);

    ICollection<SubscribedEntityModel> GetSubscribedEntitiesBySubscriptionId(long subscriptionId);

    /// <summary>
    /// Paged read: takes count rows after skipping offset rows, 10 and 0 by default.
    /// </summary>
    ICollection<SubscribedEntityModel> GetSubscribedEntities(int count = 10, int offset = 0);
    
    ICollection<SubscribedEntityModel> GetSubscribedEntities(ICollection<long> entityIds, EntityTypes entityType);

    ICollection<SubscribedEntityModel> GetSubscribedEntitiesForOwners(long entityId, EntityTypes entityType, ICollection<long> ownerIds);

    bool DeleteSubscribedEntity(long id);

    /// <summary>
    /// Removes one entity from one subscription, where the overload above removes a row by its own
    /// id.
    /// </summary>
    bool DeleteSubscribedEntity(long subscriptionId, long entityId, EntityTypes entityType);

    int DeleteEntityFromOwnerSubscriptions(long ownerId, long entityId, EntityTypes entityType);

    int DeleteEntitiesFromAllSubscriptions(ICollection<long> entityIds, EntityTypes entityType);
}
