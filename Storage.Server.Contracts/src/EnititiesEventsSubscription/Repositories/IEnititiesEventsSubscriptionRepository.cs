/*
 * Contract for storing event subscriptions and for the window state that is claimed, released and
 * reset for each subscription or for a whole customer.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface IEnititiesEventsSubscriptionRepository
{
    EnititiesEventsSubscriptionModel UpsertSubscription(EnititiesEventsSubscriptionModel subscriptionModel);

    EnititiesEventsSubscriptionModel GetSubscriptionById(long id);

    ICollection<EnititiesEventsSubscriptionModel> GetSubscriptionsByOwnerId(long ownerId);

    /// <summary>
    /// Returns at most batchSize subscriptions of the given period.
    /// </summary>
    ICollection<EnititiesEventsSubscriptionModel> ClaimDueSubscriptions(EntitiesEventsSubsctiptionNotificationPeriods type, int batchSize);
    
    void ReleaseWindow(long subscriptionId, DateTime handledAt);
    
    void ResetHandledAt(long subscriptionId, DateTime handledAt);
    
    /// <summary>
    /// Customer-wide form of ResetHandledAt; unlike the single form, it returns an int.
    /// </summary>
    int ResetHandledAtForCustomer(int customerId, DateTime handledAt);
}
