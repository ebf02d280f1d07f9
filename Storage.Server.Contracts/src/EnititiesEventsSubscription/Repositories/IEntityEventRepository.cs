/*
 * Contract for recording entity events, linking them to subscriptions, reading them back and
 * removing those links.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface IEntityEventRepository
{
    EntityEventModel AddEvent(EntityEventModel entityEventModel);

    void LinkSubscriptions(long entityEventId, ICollection<long> subscriptionIds);

    /// <summary>
    /// Reads the events of one subscription between from and to.
    /// </summary>
    ICollection<EntityEventModel> GetEventsForSubscription(long subscriptionId, DateTime from, DateTime to);

    ICollection<SubscriptionAccessLossModel> GetPendingAccessLosses();

    int RemoveSubscriptionLinks(long subscriptionId, ICollection<long> entityEventIds);

    int UnlinkEntityEvents(long subscriptionId, long entityId, EntityTypes entityType, int exceptEventType);
}
