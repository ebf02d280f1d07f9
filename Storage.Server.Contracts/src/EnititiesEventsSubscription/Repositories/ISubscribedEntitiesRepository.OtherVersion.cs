/*
 * Storage access for the entities attached to subscriptions: upsert, lookup by subscription, paged
 * listing, and deletion by row id, by subscription, entity and type together, or across all of one
 * owner's subscriptions.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using System.Collections.Generic;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface ISubscribedEntitiesRepository
{
    SubscribedEntityModel UpsertSubscribedEntity(SubscribedEntityModel subscriptionModel);

    ICollection<SubscribedEntityModel> GetSubscribedEntitiesBySubscriptionId(long subscriptionId);
    
    /// <summary>
    /// With the defaults this returns the first 10 rows.
    /// </summary>
    ICollection<SubscribedEntityModel> GetSubscribedEntities(int count = 10, int offset = 0);

    bool DeleteSubscribedEntity(long id);

    bool DeleteSubscribedEntity(long subscriptionId, long entityId, EntityTypes entityType);

    int DeleteEntityFromOwnerSubscriptions(long ownerId, long entityId, EntityTypes entityType);
}
