/*
 * Request body with lists of ids, an optional new id, a project state and an optional deleted
 * flag; it holds no logic.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Controllers.Controllers.Projects;

public sealed class ProjectMassRequest
{
    public List<long> Ids { get; set; }
    public List<long> ProjectIds { get; set; }
    public long? NewId { get; set; }
    public ProjectState State { get; set; }
    public bool? IsDeleted { get; set; }
}
