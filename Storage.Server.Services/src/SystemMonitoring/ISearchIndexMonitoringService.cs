/*
 * Declares one call that returns a read-only list of SearchIndexStatus.
 */
using System.Collections.Generic;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.SystemMonitoring
{
    public interface ISearchIndexMonitoringService
    {
        IReadOnlyList<SearchIndexStatus> GetStatuses();
    }
}
