/*
 * Declares project label storage: labels read by id, ids or project, single and batch upserts,
 * deletion, and lookups of the labels linked to given entities of one entity type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectLabelRepository
{
	/// <summary>
	/// projectIds is optional and defaults to null, so a call with only entity ids and a type is
	/// valid.
	/// </summary>
	List<EntityLinkedLabel> GetLinksByIds(ICollection<long> entityIds, EntityTypes type,
		ICollection<long>? projectIds = null);

	List<ProjectLabelWithLinkView> GetWithLinks(ICollection<long> entityIds, EntityTypes type);

	ProjectLabelEntity? Get(long id);

	ICollection<ProjectLabelEntity> GetByIds(ICollection<long> ids);

	void DeleteByProjectId(long projectId);

	ProjectLabelEntity Upsert(ProjectLabelEntity item);

	List<ProjectLabelEntity> Upsert(ICollection<ProjectLabelEntity> items);

	List<ProjectLabelEntity> GetByProject(long projectId);

	List<ProjectLabelEntity> GetByProject(ICollection<long> projectIds);

	List<ProjectLabelEntity> GetByProject(long projectId, ICollection<long> labelIds);

	void Delete(long id);
}
