/*
 * Declares links between quotas and file groups: read per quota or for many quotas, set from an id
 * list, and checked per group.
 */
using System.Collections.Generic;
using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Dal.UserQuotas;

public interface IQuotaFileGroupsRepository
{
    List<long> GetFileGroupIds(long quotaId);

    List<QuotaFileGroupRelation> GetRelationsByQuotaIds(List<long> quotaIds);
    void SetQuotaFileGroups(long quotaId, List<long> fileGroupIds);

    bool IsGroupUsed(long fileGroupId);
}
