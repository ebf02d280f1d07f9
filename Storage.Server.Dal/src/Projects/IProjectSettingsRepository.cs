/*
 * Declares per-project settings storage: asynchronous batch reads by project ids, an upsert keyed
 * by project id, and deletion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectSettingsRepository
{
	void Delete(long projectId);

	Task<IEnumerable<ProjectSettings>> GetAsync(ICollection<long> projectIds);

	ProjectSettings Upsert(long projectId, ProjectSettings settings);
}
