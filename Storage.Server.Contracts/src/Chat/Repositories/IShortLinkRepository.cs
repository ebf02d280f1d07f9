/*
 * Contract for saving, finding and deleting short link records, looked up by entity, URL, uid or
 * numeric id.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IShortLinkRepository
    {
        ShortLink Save(ShortLink item);

        ICollection<ShortLink> GetById(long entityId, EntityTypes entityTypes);
        ShortLink GetByUrl(string url);
        ShortLink GetByUid(string uid);
        ShortLink GetByTechnicalId(long id);
        /// <summary>
        /// Batch form of GetById for many entity ids of one entity type.
        /// </summary>
        ICollection<ShortLink> GetByEntityIds(EntityTypes entityType, ICollection<long> entityIds);
        void Delete(long id);
    }
}
