/*
 * Declares sprint storage for projects: saving, reads by id, ids, name within a project or
 * request, per-project order, state and order updates, and deletion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IProjectSprintRepository
{
	long GetNextOrder(long projectId);

	void UpdateState(ICollection<long> ids, ProjectState projectState);

	ProjectSprint Save(ProjectSprint item);

	/// <summary>
	/// The request-based read has this asynchronous form and the synchronous GetByRequest below,
	/// both taking the same request type.
	/// </summary>
	Task<IEnumerable<ProjectSprint>> GetAsync(GetProjectTaskRequest request);
	IEnumerable<ProjectSprint> GetByRequest(GetProjectTaskRequest request);

	void Delete(long id);

	void DeleteByProjectId(long id);

	ProjectSprint GetById(long id);

	ProjectSprint GetByName(string name, long projectId);

	List<ProjectSprint> Get(ICollection<long> ids);

	void UpdateOrder(UpdateOrderRequest request);
}
