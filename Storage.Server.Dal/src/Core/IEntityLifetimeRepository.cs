/*
 * Declares expiration dates kept per entity, keyed by an int entity type and long id: existence
 * checks, reads, upserts, deletes, and expired items paged by lastId and limit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Core
{
    public interface IEntityLifetimeRepository
    {
        bool HasLifetime(int entityType, long entityId);
        EntityLifetime GetLifetime(int entityType, long entityId);
        List<EntityLifetime> GetExpired(System.DateTime dateTime, long lastId, int limit);
        void UpsertLifetime(int entityType, long entityId, System.DateTime expirationDate);
        void DeleteLifetime(int entityType, long entityId);
        Task DeleteLifetimeItemsAsync(int entityType, IEnumerable<long> entityIds);
    }
}
