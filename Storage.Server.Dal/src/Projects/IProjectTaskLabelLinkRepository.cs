/*
 * Declares links between labels and entities of a given type: single and batch saves, reads by
 * entity, deletes by id, ids or label, and entity ids grouped by label ids.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectTaskLabelLinkRepository
{
	List<ProjectTaskLabelLinkEntity> Save(IEnumerable<ProjectTaskLabelLinkEntity> items);

	ProjectTaskLabelLinkEntity Save(ProjectTaskLabelLinkEntity item);

	List<ProjectTaskLabelLinkEntity> GetByEntity(long entityId, EntityTypes type);

	void Delete(long id);

	void DeleteByLabelId(long labelId);

	void Delete(IEnumerable<long> ids);

	Dictionary<long, List<long>> GetEntityIdsByLabels(List<long> labelIds, EntityTypes type);
}
