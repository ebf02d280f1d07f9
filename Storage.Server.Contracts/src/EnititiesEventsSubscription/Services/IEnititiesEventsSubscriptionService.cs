/*
 * Service contract over subscriptions that works with DTOs rather than repository models. The
 * writes take the acting User.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Services;

public interface IEnititiesEventsSubscriptionService
{
    EnititiesEventsSubscriptionDto GetSubscriptionById(long id);

    ICollection<EnititiesEventsSubscriptionDto> GetUserSubscriptions(long userId);

    EnititiesEventsSubscriptionDto UpsertSubscription(EnititiesEventsSubscriptionDto subscription, User user);

    void DeleteEntityFromAllUserSubscriptions(long userId, SubscribedEntityDto entity);

    void ResetCustomerSubscriptionsWindow(int customerId);
    
    /// <summary>
    /// Takes several subscriptions and several entities in one call, on behalf of the given user.
    /// </summary>
    ICollection<SubscribedEntityDto> AddEntitiesToSubscriptions(
        ICollection<long> subscriptionIds,
        ICollection<SubscribedEntityDto> entities,
        User user);
}
