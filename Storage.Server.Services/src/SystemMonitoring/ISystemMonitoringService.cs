/*
 * Declares host monitoring: the operating system and disks are read synchronously, while services
 * and queues are read asynchronously, and a named queue can be purged on behalf of an initiator
 * string. Each async member takes a cancellation token that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.SystemMonitoring
{
    public interface ISystemMonitoringService
    {
        SystemOsInfo GetOs();
        Task<IReadOnlyList<SystemServiceStatus>> GetServicesAsync(CancellationToken cancellationToken = default);

        IReadOnlyList<SystemDiskInfo> GetDisks();

        Task<IReadOnlyList<SystemQueueInfo>> GetQueuesAsync(SystemQueueQuery query, CancellationToken cancellationToken = default);
        Task<SystemQueuePurgeResult> PurgeQueueAsync(string name, string initiator, CancellationToken cancellationToken = default);
    }
}
