/*
 * Subscription API working in DTOs: read one subscription or all of a user's, upsert one, and
 * remove an entity from every subscription a user owns.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using System.Collections.Generic;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Services;

public interface IEnititiesEventsSubscriptionService
{
    EnititiesEventsSubscriptionDto GetSubscriptionById(long id);

    ICollection<EnititiesEventsSubscriptionDto> GetUserSubscriptions(long userId);

    EnititiesEventsSubscriptionDto UpsertSubscription(EnititiesEventsSubscriptionDto subscription);

    void DeleteEntityFromAllUserSubscriptions(long userId, SubscribedEntityDto entity);
}
