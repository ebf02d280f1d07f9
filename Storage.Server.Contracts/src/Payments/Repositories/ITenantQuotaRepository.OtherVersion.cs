/*
 * Tenant quota store: lists quotas by a day count, by today's test tariffs or by tenant id,
 * fetches one by tenant id, and saves.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Payments.Repositories.Entities;

namespace Storage.Server.Contracts.Payments.Repositories
{
    public interface ITenantQuotaRepository
    {
        List<TenantQuota> GetByStamp(int days);

        List<TenantQuota> GetTestTariffToday();

        List<TenantQuota> GetTariffByTenantId(int tenant);

        TenantQuota GetByTenantId(int id);

        TenantQuota Save(TenantQuota item);
    }
}
