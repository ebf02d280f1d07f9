/*
 * Saves feed items and reads them for several subscription ids, with an optional timestamp filter.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface ISubscriptionFeedRepository
    {
        List<SubscriptionFeed> Save(IEnumerable<SubscriptionFeed> items);

        List<SubscriptionFeed> GetBySubscription(IEnumerable<long> ids, DateTime? timestamp);
    }
}
