using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Pairs a user's usage with their quota to compute how full it is.
/// </summary>
public sealed class UserMetricsSummary
{
    public UserMetrics Metrics { get; set; }
    public UserQuota Quota { get; set; }

    /// <summary>
    /// Процент использования квоты. Если квоты нет или память не использована, то возвращаем 0
    /// </summary>
    public int GetUsedPercentage()
    {
        if (Metrics is null || Quota is null || Metrics.UsedMemory == 0)
        {
            return 0;
        }

        // Usage above the quota is capped at 100 rather than going over.
        if (Metrics.UsedMemory > Quota.Size)
        {
            return 100;
        }

        // Truncates, so 999 of 1000 bytes gives 99. Multiplying first keeps precision but
        // overflows for usage above long.MaxValue / 100.
        return (int)(Metrics.UsedMemory * 100 / Quota.Size);
    }
}
