/*
 * Pairs a user's metrics with their quota and expresses used memory as a percentage of the quota
 * size.
 */
using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class UserMetricsSummary
{
    public UserMetrics Metrics { get; set; }

    public UserQuota Quota { get; set; }

    public int GetUsedPercentage()
    {
        if (Metrics?.UsedMemory == null || Quota == null || Metrics.UsedMemory == 0)
            return 0;

        if (Metrics.UsedMemory > Quota.Size)
            return 100;

        // The cast to int drops any fraction, so 750 used of 1000 gives 75; usage above the size
        // was already capped at 100.
        return (int)(Metrics.UsedMemory * 100 / Quota.Size);
    }
}
