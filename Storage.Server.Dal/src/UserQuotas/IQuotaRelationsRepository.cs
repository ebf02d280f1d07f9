/*
 * Declares links between quotas and entities of an EntityTypes kind, with one relation looked up
 * per type and entity id. Relations are added, updated and deleted, listed through a request
 * object with a matching count, and resolved to the quota itself. It also checks summary storage
 * conflicts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Dal.UserQuotas;

public interface IQuotaRelationsRepository
{
    /// <summary>
    /// Takes entity id, then type, then quota id, while lookups and Delete take type first.
    /// </summary>
    void Add(long entityId, EntityTypes entityType, long quotaId);

    QuotaEntityRelation GetByEntityId(EntityTypes type, long entityId);

    IEnumerable<QuotaEntityRelation> GetMany(EntityTypes type, ICollection<long> ids);

    IEnumerable<QuotaEntityRelationExtended> GetList(QuotaRelationsListRequest request);

    int GetListCount(QuotaRelationsListRequest request);

    UserQuota GetQuota(EntityTypes entityType, long entityId);

    void Delete(EntityTypes entityType, long entityId);

    void Update(long entityId, EntityTypes entityType, long quotaId);

    IEnumerable<UserQuotaWithRelation> GetQuotaList(EntityTypes entityType, ICollection<long> entityIds);

    bool HasSummaryStorageConflictForRole(long roleId, long storageId);

    bool HasSummaryStorageConflictForQuota(long quotaId, long storageId);

    Task<IEnumerable<CounterContainer<long>>> GetRelationsCountAsync(ICollection<long> quotaIds);
}
