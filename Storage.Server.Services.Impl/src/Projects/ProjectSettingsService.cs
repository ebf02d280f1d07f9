/*
 * Loads per-project feature settings from the repository, turns each stored JSON array of feature
 * names into a ProjectSettingsModel, and caches the resulting dictionary under a key built from
 * the requested project ids. Save and Delete write through to the repository and empty the whole
 * cache first, so later reads refetch. IsEnabledFeature skips the cache and reads one project's
 * row directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects
{

    public sealed class ProjectSettingsService : IProjectSettingsService
    {
        private readonly IProjectSettingsRepository _repository;
        private readonly ICache<Dictionary<long, ProjectSettingsModel>> _cache;

        public ProjectSettingsService(IProjectSettingsRepository repository)
        {
            _cache = new Cache<Dictionary<long, ProjectSettingsModel>>();
            _repository = repository;
        }

        public async Task<Dictionary<long, ProjectSettingsModel>> GetAsync(IEnumerable<long> projectIds)
        {
            // Sorting and removing duplicates makes the key depend only on the set of ids: {5, 2,
            // 5} becomes [2, 5] and the key "2_5".
            var ids = projectIds.OrderBy(x => x).Distinct().ToList();
            var cacheKey = string.Join("_", ids);
            
            // A null from the cache counts as a miss.
            var result = _cache[cacheKey];
            if (result != null)
            {
                return result;
            }

            var data = await _repository.GetAsync(ids).ConfigureAwait(false);
            // Only the first row per project is kept, projects with no row are absent from the
            // result, and empty JSON gives no features.
            result = data
                .DistinctBy(x => x.ProjectId)
                .Select(x => (x.ProjectId, Model: new ProjectSettingsModel
                {
                    EnabledFeatures = !string.IsNullOrEmpty(x.FeaturesJson)
                        ? JsonConvert.DeserializeObject<ProjectFeatures[]>(x.FeaturesJson)
                        : []
                }))
                .ToDictionary(x => x.ProjectId, x => x.Model);
            
            _cache.SetValue(cacheKey, result, 30);
            return result;
        }

        public void Save(long projectId, ProjectSettingsModel settings)
        {
            if (settings is null)
            {
                return;
            }
            
            // Cache keys combine several ids, so every entry is dropped rather than only those for
            // this project.
            _cache.Clear();
            _repository.Upsert(projectId, new()
            {
                ProjectId = projectId,
                FeaturesJson = JsonConvert.SerializeObject(settings.EnabledFeatures.Select(x => x.ToString()))
            });
        }

        public void Delete(long projectId)
        {
            _cache.Clear();
            _repository.Delete(projectId);
        }

        public bool IsEnabledFeature(long projectId, ProjectFeatures feature)
        {
            // Without a row or with empty JSON, the feature counts as disabled.
            var projectSettings = _repository.GetAsync([projectId]).Result.FirstOrDefault();
            if (projectSettings == null || string.IsNullOrEmpty(projectSettings.FeaturesJson))
            {
                return false;
            }
            
            return JsonConvert.DeserializeObject<ProjectFeatures[]>(projectSettings.FeaturesJson)
                .Contains(feature);
        }
    }
}
