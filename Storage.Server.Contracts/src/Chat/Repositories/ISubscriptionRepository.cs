/*
 * Subscription store: bulk save, lookup by id, all, per user, new for a user, and delete by id.
 */
using Storage.Server.Contracts.Chat.Entities;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface ISubscriptionRepository
    {
        void Save(IEnumerable<Subscription> items);

        Subscription Get(long id);

        List<Subscription> GetAll();

        List<Subscription> GetByUser(long userId);

        List<Subscription> GetNew(long userId);

        void Delete(long id);
    }
}
