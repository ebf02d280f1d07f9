/*
 * Declares links between projects and flexible tables: saving, lookups by link id, request,
 * project or table, projects grouped by table ids, ordering, state changes and deletion.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

public interface IProjectFlexibleTableLinkRepository
{
    ProjectFlexibleTableLink Save(ProjectFlexibleTableLink item);

    ProjectFlexibleTableLink Get(long id);

    List<ProjectFlexibleTableLink> GetByIds(ProjectFlexibleTableLinkRequest request);

    IEnumerable<ProjectFlexibleTableLink> GetByProjectId(long projectId);

    List<ProjectFlexibleTableLink> GetByProjectIds(ProjectFlexibleTableLinkRequest request);

    IEnumerable<ProjectFlexibleTableLink> GetByTableId(long tableId);

    Dictionary<long, List<long>> GetProjectsGroupedByTablesIds(List<long> tableIds);

void UpdateOrder(long projectId, long tableId, long order);

    void ChangeState(long id, ProjectState state);

    /// <summary>
    /// This ChangeState overload finds the link by its project and table pair rather than by the
    /// link's own id.
    /// </summary>
    void ChangeState(long projectId, long tableId, ProjectState state);

    void Delete(long id);
}
