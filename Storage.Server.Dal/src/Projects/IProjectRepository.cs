/*
 * Declares project storage together with status types for projects and other entity types.
 * Projects are arranged by parent: the methods read children, recursive descendant ids, the root,
 * and ids with their parents, and keep an order among siblings. Status-type queries filter by
 * deletion flag, default flag and a numeric type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IProjectRepository
{
	void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId);

	void DeleteStatusTypes(long id);

	List<ProjectStatusType> GetStatusTypes(ICollection<long> ids, bool isDeleted = false);
	
	ProjectStatusType GetStatusTypes(long id);
	
	/// <summary>
	/// isDeleted, isDefault and type all have defaults, so a call with only entity ids and an
	/// entity type passes false, false and null for them.
	/// </summary>
	List<ProjectStatusType> GetStatusTypes(ICollection<long> entityIds, EntityTypes entityType, 
		bool isDeleted = false, bool isDefault = false, int? type = default);

	List<ProjectStatusType> GetStatusTypesDefault(EntityTypes entityType);

	ProjectStatusType GetEntityDefaultStatus(EntityTypes entityType, long entityId, int type = 2);
	
	List<ProjectStatusType> Save(List<ProjectStatusType> items);

	ProjectStatusType ChangeProjectDefaultStatus(long id, long entityId, EntityTypes entityType, int type);

	long GetNextOrder();

	bool HasSiblingWithOrder(long id, long? parentId, long order);

	void UpdateOrder(UpdateOrderRequest request);

	List<Project> GetChildren(ICollection<long> ids);

	List<long> GetRecursiveChildren(ICollection<long> ids);

	Project GetRoot(long id);

	void Delete(long id);

	List<Project> GetByIds(ICollection<long> ids);

	List<long> GetDistinctWithParents(ICollection<long> ids);

	Project Get(string key);

	List<Project> GetByUserId(long userId, ICollection<long> ids);

	Project Save(Project item);

	long GetNextId(long id);
	
	void EnsureMaxId(long id, long value);
}
