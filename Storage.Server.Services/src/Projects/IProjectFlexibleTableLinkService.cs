/*
 * Contract for links between projects and flexible tables: add, save, read, reorder, state change
 * and delete. It also has lookups in both directions, table ids by project and project ids by
 * table.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

public interface IProjectFlexibleTableLinkService
{
    ProjectFlexibleTableLink Add(AddProjectFlexibleTableLinkRequest request, User user);
    ProjectFlexibleTableLink Save(SaveProjectFlexibleTableLinkRequest request, User user);
    ProjectFlexibleTableLink Get(long id, User user);
    List<long> GetTableIdsByProjectId(long projectId, User user);
    IEnumerable<long> GetProjectIdsByTableId(long tableId, User user);
    /// <summary>
    /// UpdateOrder and ChangeState take a whole link object rather than an id.
    /// </summary>
    void UpdateOrder(ProjectFlexibleTableLink request, User user);
    void ChangeState(ProjectFlexibleTableLink request, User user);
    void Delete(long id, User user);
}
