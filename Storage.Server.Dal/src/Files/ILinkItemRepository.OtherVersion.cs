/*
 * Manages share links to entities: saving, lookup by id, uid or hash, listing by user or by
 * entities, several kinds of deletion, recording last access, and finding which given entities are
 * shared, optionally for one user.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Files;

public interface ILinkItemRepository
{
    List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType);

    List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType, long userId);
    
    void DeleteLink(long[] ids, EntityTypes type, LinkLifeTimeType? lifeTime = null);

    void Delete(long id);

    /// <summary>
    /// User defaults to null, so the uid alone is enough to make the call.
    /// </summary>
    void DeleteLink(string uid, User user = null);

    /// <summary>
    /// Удаление ссылки по хешу
    /// </summary>
    /// <param name="hash">Идентификатор ссылки</param>
    void DeleteByHash(string hash);

    LinkItem Save(LinkItem item);

    LinkItem GetLink(string uid, AccessType? accessType = null);

    LinkItem GetLink(long id);

    List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null);
    
    List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes);

    LinkItem GetLinkByHash(string hash);
    
    void UpdateLastAccessDate(long id);
}
