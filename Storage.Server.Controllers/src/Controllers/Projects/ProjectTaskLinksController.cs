/*
 * Exposes authorized endpoints for creating, reading and deleting links between project tasks.
 * Each action passes its input and the current user straight to the project service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Services.Projects;

namespace Storage.Server.Controllers.Controllers.Projects;

[Authorize]
[Route("api/v1/[controller]")]
public class ProjectTaskLinksController : BaseController2
{
	private readonly IProjectService _projectService;

	public ProjectTaskLinksController(IProjectService projectService)
	{
		_projectService = projectService;
	}

	[HttpPost, Route("")]
	public IActionResult Save([FromBody] ProjectTaskLink request)
	{
		var model = _projectService.SaveLink(request, CurrentUser);

		return Ok(model);
	}

	[HttpPost, Route("Bulk")]
	public IActionResult SaveBulk([FromBody] ProjectTaskLink[] requests)
	{
		if (requests == null)
		{
			return BadRequest("Request can not be null");
		}

		// Links are saved one at a time. If one call throws, the earlier links stay saved. On
		// success the input array is returned as sent.
		foreach (var request in requests)
		{
			_projectService.SaveLink(request, CurrentUser);
		}

		return Ok(requests);
	}

	[HttpPost, Route("GetLinks")]
	public IActionResult Get([FromBody] ProjectMassRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		var links = _projectService.GetLinks(request.Ids, CurrentUser);

		return Ok(links);
	}

	[HttpGet, Route("GetLinks")]
	public IActionResult Get(long taskId)
	{
		// Wraps the single task id so both GetLinks actions use the same list-based service call.
		var links = _projectService.GetLinks(new List<long> { taskId }, CurrentUser);

		return Ok(links);
	}

	[HttpDelete, Route("")]
	public IActionResult Delete(long id)
	{
		_projectService.DeleteLinks(id, CurrentUser);

		return Ok();
	}
}
