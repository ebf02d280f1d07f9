/*
 * Manages links between projects and flexible tables: add, save, fetch, reorder and delete links,
 * and look up table ids by project or project ids by table. Every call takes the acting User
 * alongside its input.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Services.Projects
{
    public interface IProjectFlexibleTableLinkService
    {
        ProjectFlexibleTableLink Add(AddProjectFlexibleTableLinkRequest request, User user);
        ProjectFlexibleTableLink Save(SaveProjectFlexibleTableLinkRequest request, User user);
        ProjectFlexibleTableLink Get(long id, User user);
        List<long> GetTableIdsByProjectId(long projectId, User user);
        IEnumerable<long> GetProjectIdsByTableId(long tableId, User user);
        void UpdateOrder(ProjectFlexibleTableLink request, User user);
        void Delete(long id, User user);
    }
}
