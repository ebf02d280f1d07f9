/*
 * Declares tenant quota lookups by a day count, by tenant id and for today's test tariffs, and
 * saving a quota.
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
