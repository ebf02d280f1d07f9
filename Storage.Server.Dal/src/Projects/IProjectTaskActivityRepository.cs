/*
 * Declares storage for task activity records and for task mentions: reads by project, id or
 * request, saves, flag and description updates, and deletes.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectTaskActivityRepository
{
    ProjectTaskMention Save(ProjectTaskMention item);

    List<ProjectTaskMention> GetMentions(ICollection<long> ids);

    void DeleteMentions(ICollection<long> ids);

    /// <summary>
    /// DeleteProject takes a single project id, while the other deletes take collections of record
    /// ids.
    /// </summary>
    void DeleteProject(long projectId);

    void Delete(ICollection<long> ids);

    List<ProjectTaskActivity> GetByProjectId(long id);

    ProjectTaskActivity Save(ProjectTaskActivity item);

    List<ProjectTaskActivity> GetByRequest(ProjectTaskActivityRequest request);

    ProjectTaskActivity GetById(long id);

    void UpdateHasAttachment(long id, bool has);

    void UpdateDescription(long id, string description);
}
