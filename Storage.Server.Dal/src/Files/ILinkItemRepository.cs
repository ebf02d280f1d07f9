/*
 * Saves, reads, deletes and touches LinkItem records by id, uid string or hash. It lists links for
 * a user or for entity ids of one EntityTypes, optionally limited to a userId and lifetime types.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Files;

public interface ILinkItemRepository
{
    /// <summary>
    /// GetSharedEntities maps a list of entity ids to a list of ids, and an overload adds a userId.
    /// </summary>
    List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType);
    List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType, long userId);
    void DeleteLink(long[] ids, EntityTypes type, LinkLifeTimeType? lifeTime = null);
    void Delete(long id);
    void DeleteLink(string uid, User user = null);
    void DeleteByHash(string hash);
    LinkItem Save(LinkItem item);
    LinkItem GetLink(string uid, AccessType? accessType = null);
    LinkItem GetLink(long id);
    List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null);
    List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes);
    LinkItem GetLinkByHash(string hash);
    void UpdateLastAccessDate(long id);
}
