/*
 * Three disk usage levels numbered 0 to 2; Normal is the default value.
 */
namespace Storage.Server.Services.SystemMonitoring.Entities
{
    public enum DiskUsageLevel
    {
        Normal,
        Warning,
        Critical
    }
}
