/*
 * Saves subscription ownership rows, lists them for several users, and fetches the one that pairs
 * a user with a subscription.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface ISubscriptionOwnerRepository
    {
        List<SubscriptionOwner> Save(List<SubscriptionOwner> items);

        List<SubscriptionOwner> GetByUserIds(List<long> ids);

        SubscriptionOwner Get(long userId, long subscriptionId);
    }
}
