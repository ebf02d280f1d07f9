/*
 * Declares the main task storage contract: tasks read by ids, key, request or batch, then saved,
 * ordered, moved between states and deleted, plus task types, links between tasks and performers.
 * Reads by id or key take a User, and some bulk updates return ids or status pairs rather than
 * nothing. Separate setters update per-task markers for attachments, links, attributes and
 * children.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IProjectTaskRepository
{
	List<long> GetProjectIdsByIds(ICollection<long> ids);

	void DeleteLinks(long projectId);

	/// <summary>
	/// GetByIds, GetById and GetByKey take a User alongside the keys, while GetByKeyInRoot takes a
	/// root project id instead.
	/// </summary>
	List<ProjectTask> GetByIds(ICollection<long> ids, User user);

	/// <summary>
	/// The lastId and batchSize parameters fit a loop that passes the last id of each batch into
	/// the next call.
	/// </summary>
	List<ProjectTask> GetBatchWithFileStreamLinks(long lastId, int batchSize);

    /// <summary>
    /// Returns an int and receives the old description as well as the new one and the attachment
    /// flag.
    /// </summary>
    int UpdateDescription(long taskId, string newDescription, bool hasAttachments, string oldDescription);

    void UpdateOrder(UpdateProjectTaskOrderRequest request);

    long GetNextOrder(long projectId);

    ProjectTask GetByKey(string key, User user);

	ProjectTask GetByKeyInRoot(string key, long rootProjectId);

    List<ProjectCounters> GetCounters(GetProjectTaskRequest request);

	ProjectTask Save(ProjectTask item);

	void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId);

	/// <summary>
	/// Returns a list of (oldStatusId, newStatusId) pairs, so a caller changing task types gets
	/// status pairs back.
	/// </summary>
	List<(long oldStatusId, long newStatusId)> UpdateType(ICollection<long> oldTypeIds, long newTypeId);

	/// <summary>
	/// The two UpdateStatus overloads differ in which side may be null: here newStatusId can be
	/// null, while in the next one oldStatusId can be null and project and sprint ids may be given.
	/// </summary>
	List<long> UpdateStatus(long oldStatusId, long? newStatusId);

    List<long> UpdateStatus(long? oldStatusId, long newStatusId, long? projectId, long? sprintId);

    void ResetUser(ICollection<long> projectIds, long oldUserId, long? newUserId = null);

    void ResetRole(ICollection<long> projectIds, ICollection<long> roleIds, long? newId = null);

	void UpdateHasAttachment(long id, bool has);

	void Touch(ICollection<long> ids);

	void UpdateHasChildren(ICollection<long> ids);

	void UpdateHasLink(long id, bool has);

	void UpdateHasAttribute(long id, bool has);

	void UpdateProject(long sprintId, long projectId);
	
	IEnumerable<ProjectTask> GetByRequest(GetProjectTaskRequest request);
	
	Task<IEnumerable<ProjectTask>> GetAsync(GetProjectTaskRequest request);

	ProjectTask GetById(long id, User user);

	(long InProcessHours, long ResolvedHours, long ClosedHours) GetTimeTotals(long taskId);

	void Delete(ICollection<long> ids);

	void DeleteByProjectId(long id);

	List<ProjectTaskType> GetTypes(long projectId);

    List<ProjectTaskType> GetTypes(ProjectIdsRequest request);

    List<ProjectTaskType> GetTypesByIds(ProjectIdsRequest request);

	List<ProjectTaskType> Save(List<ProjectTaskType> items);

    void DeleteTypes(ICollection<long> ids);

    ProjectTaskLink SaveLink(ProjectTaskLink item);

    List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, IEnumerable<ProjectState> states = null);

    ProjectTaskLink GetLinkById(long id);

    void DeleteLink(ICollection<long> ids);

    void DeleteLinkByTaskIds(ICollection<long> ids);

    void SavePerformers(List<ProjectTaskUserPerformer> items);

    ProjectTaskUserPerformer SavePerformersByIds(long taskId, long projectId, long userId, long? rootProjectId);

    void DeletePerformer(long taskId, ICollection<long> ids = null);

    List<long> GetPerformersIdsByTaskId(long taskId);

    List<ProjectTaskUserPerformer> GetPerformersByTaskId(long taskId);

    List<ProjectTaskUserPerformer> GetPerformersByTaskId(ICollection<long> taskIds);

    Task<List<ProjectTaskUserPerformer>> GetPerformersByTaskIdsAsync(ICollection<long> taskIds);

    Task<List<ProjectTaskUserPerformer>> GetPerformersByProjectIdsAsync(ICollection<long> projectIds);
}
