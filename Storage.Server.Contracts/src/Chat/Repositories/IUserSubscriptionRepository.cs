/*
 * Saves users' subscription links and lists them for one user id.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IUserSubscriptionRepository
    {
        List<UserSubscription> Save(List<UserSubscription> items);

        List<UserSubscription> GetByUserId(long userId);
    }
}
