/*
 * Declares loading settings for many projects at once, keyed by project id, saving or deleting one
 * project's settings, and testing one ProjectFeatures value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Projects
{
    public interface IProjectSettingsService
    {
        Task<Dictionary<long, ProjectSettingsModel>> GetAsync(IEnumerable<long> projectIds);

        void Save(long projectId, ProjectSettingsModel settings);

        void Delete(long projectId);

        bool IsEnabledFeature(long projectId, ProjectFeatures feature);
    }
}
