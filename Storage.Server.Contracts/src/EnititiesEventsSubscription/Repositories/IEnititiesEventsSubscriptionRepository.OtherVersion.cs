/*
 * Storage access for subscriptions: one upsert call covers both insert and update and returns a
 * model, alongside lookups by id or by owner.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using System.Collections.Generic;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface IEnititiesEventsSubscriptionRepository
{
    EnititiesEventsSubscriptionModel UpsertSubscription(EnititiesEventsSubscriptionModel subscriptionModel);

    EnititiesEventsSubscriptionModel GetSubscriptionById(long id);

    ICollection<EnititiesEventsSubscriptionModel> GetSubscriptionsByOwnerId(long ownerId);
}
