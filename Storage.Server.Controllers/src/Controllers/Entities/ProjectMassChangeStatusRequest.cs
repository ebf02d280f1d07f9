/*
 * A batch of state changes. Each item names an entity by its id and EntityTypes value and gives
 * the ProjectState to set; the request holds a list of such items.
 */
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class ProjectMassChangeStatus
{
    public long EntityId { get; set; }

	public EntityTypes EntityType { get; set; }

	public ProjectState State { get; set; }
}

public sealed class ProjectMassChangeStatusRequest
{
	public List<ProjectMassChangeStatus> ChangeStatus { get; set; }
}
