/*
 * Provides CRUD endpoints under api/v1/ProjectSavedFilters for saved project filters. Every action
 * passes CurrentUser to IProjectSavedFilterService and wraps the service result in 200, with
 * Delete returning an empty 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Projects;

namespace Storage.Server.Controllers.Controllers.Projects;

[Route("api/v1/[controller]")]
[Authorize]
public sealed class ProjectSavedFiltersController : BaseController2
{
    private readonly IProjectSavedFilterService _service;

    public ProjectSavedFiltersController(IProjectSavedFilterService service)
    {
        _service = service;
    }

    [HttpGet]
    [Route("")]
    public IActionResult GetList([FromQuery] long? projectId)
    {
        // projectId is optional, and a null value is passed to GetList unchanged.
        return Ok(_service.GetList(projectId, CurrentUser));
    }

    [HttpGet]
    [Route("{id:long}")]
    public IActionResult Get(long id)
    {
        return Ok(_service.Get(id, CurrentUser));
    }

    [HttpPost]
    [Route("")]
    public IActionResult Create([FromBody] SaveProjectSavedFilterRequest request)
    {
        return Ok(_service.Create(request, CurrentUser));
    }

    [HttpPut]
    [Route("{id:long}")]
    public IActionResult Update(long id, [FromBody] SaveProjectSavedFilterRequest request)
    {
        // The id comes from the route and is passed to the service separately from the body.
        return Ok(_service.Update(id, request, CurrentUser));
    }

    [HttpDelete]
    [Route("{id:long}")]
    public IActionResult Delete(long id)
    {
        _service.Delete(id, CurrentUser);
        return Ok();
    }
}
