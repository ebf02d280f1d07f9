/*
 * Declares storage for task attributes, their per-project links, option lists and per-task values.
 * Values can be read by task, task set or attribute, rewritten from an old string to a new one,
 * and deleted by task, by attribute or by a set of values.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectTaskAttributeRepository
{
	List<ProjectTaskAttributeValue> GetByTaskIds(ICollection<long> taskIds, ICollection<long> attributeIds);

	void UpdateValue(long projectId, long attributeId, string odlValue, string newValue);

	List<ProjectTaskAttribute> Get(long attributeId);

	void Update(long projectId, long oldAttributeId, long newAttributeId);

    /// <summary>
    /// attributeId is optional and defaults to null, so the project id alone makes a valid call.
    /// </summary>
    List<ProjectAttributeLink> Get(long projectId, long? attributeId = null);

	/// <summary>
	/// This Get overload takes a whole ProjectTaskAttribute rather than an id and returns a single
	/// attribute.
	/// </summary>
	ProjectTaskAttribute Get(ProjectTaskAttribute item);

    ProjectTaskAttribute Save(ProjectTaskAttribute item);

    ProjectTaskAttributeValue Save(ProjectTaskAttributeValue item);

    List<ProjectAttributeLinkValue> GetOptions(long projectId, long attributeId);

    void DeleteOptions(ICollection<long> ids);

    List<ProjectAttributeLinkValue> Save(List<ProjectAttributeLinkValue> items);

    ProjectAttributeLink Save(ProjectAttributeLink item);

	List<ProjectTaskAttributeValue> GetByTaskId(long taskId);

    List<ProjectAttributeLink> GetAttributesByNameType(string name, ProjectAttributeType type);

    List<ProjectTaskAttributeValue> GetTaskAttributeValuesByAttributeId(long attributeId);

    void Delete(long projectId, long attId);

    void DeleteValue(long taskId, long attId);

    void DeleteTaskAttributeValuesByAttributeIdAndValues(long attId, ICollection<string> values);
}
