/*
 * Exposes label endpoints under api/v1/ProjectLabels for listing, upserting and deleting project
 * labels and for linking labels to project tasks. Each action follows the same path: a null
 * request returns 400 with "Empty request" before the service is reached. Otherwise the request is
 * passed with CurrentUser to the matching IProjectLabelService method and the result is wrapped in
 * 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.ProjectLabels;
using Storage.Server.Controllers.Models.ProjectLabels.Requests;
using Storage.Server.Controllers.Services;

namespace Storage.Server.Controllers.Controllers.Projects;

[Route("api/v1/[controller]")]
[Authorize]
public class ProjectLabelsController : BaseController2
{
    private readonly IProjectLabelService _projectLabelService;

    public ProjectLabelsController(IProjectLabelService projectLabelService)
    {
        _projectLabelService = projectLabelService;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public IActionResult GetLabelsByProjectIds([FromQuery]GetLabelsByProjectIdsRequest request)
    {
        // Stops here so the service never receives a null request.
        if(request == null) 
            return BadRequest("Empty request");
        
        var result = _projectLabelService.GetLabelsByProjectIds(request, CurrentUser);
        return Ok(result);
    }
    
    /// <summary>
    /// Reads the task-id request from the query string.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("Links")]
    public IActionResult GetLabelsByTaskIds([FromQuery]GetLabelsByTaskIdsRequest request)
    {
        if(request == null) 
            return BadRequest("Empty request");
        
        var result = _projectLabelService.GetLabelsByTaskIds(request, CurrentUser);
        return Ok(result);
    }
    
    /// <summary>
    /// Shares the Links route with the GET action but binds the same request type from the body,
    /// and it calls the same service method, GetLabelsByTaskIds.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("Links")]
    public IActionResult GetLabels([FromBody]GetLabelsByTaskIdsRequest request)
    {
        if(request == null) 
            return BadRequest("Empty request");
        
        var result = _projectLabelService.GetLabelsByTaskIds(request, CurrentUser);
        return Ok(result);
    }

    /// <summary>
    /// One POST takes both new and existing labels; the service's UpsertLabels decides which to
    /// create and which to update.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("")]
    public IActionResult CreateOrUpdateLabels([FromBody]CreateOrUpdateLabelsRequest request)
    {
        if(request == null) 
            return BadRequest("Empty request");
        
        var result = _projectLabelService.UpsertLabels(request, CurrentUser);
        return Ok(result);
    }
    
    /// <summary>
    /// Singular "Link" route that changes which labels are attached to a project task, as opposed
    /// to the plural "Links" read routes.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("Link")]
    public IActionResult UpdateLinkLabelsOnProjectTask([FromBody]UpdateLinkLabelsOnProjectTaskRequest request)
    {
        if(request == null) 
            return BadRequest("Empty request");
        
        var result = _projectLabelService.UpdateLinkLabelsOnProjectTask(request, CurrentUser);
        return Ok(result);
    }
    
    [Authorize]
    [HttpDelete]
    [Route("")]
    public IActionResult DeleteProjectLabels([FromQuery]DeleteProjectLabelsRequest request)
    {
        if(request == null) 
            return BadRequest("Empty request");
        
        // Returns 200 with no body once the service call returns without throwing.
        _projectLabelService.DeleteProjectLabels(request, CurrentUser);
        return Ok();
    }
}
