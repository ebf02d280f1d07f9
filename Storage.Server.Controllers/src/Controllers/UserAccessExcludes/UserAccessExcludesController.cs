/*
 * Records, checks and removes access exclusions of entities for the calling user. Each of the
 * three endpoints rejects a null body or one whose EntityIds FastAny reports as empty. It then
 * hands the ids, the single EntityTypes value and CurrentUser to IUserAccessExcludesService. Only
 * the check endpoint returns data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.UserAccessExcludes;

namespace Storage.Server.Controllers.Controllers.UserAccessExcludes;

[Authorize]
[Route("api/v1/[controller]")]
public sealed class UserAccessExcludesController : Common.BaseController
{
    private readonly IUserAccessExcludesService _userAccessExcludesService;

    public UserAccessExcludesController(IUserAccessExcludesService userAccessExcludesService)
    {
        _userAccessExcludesService = userAccessExcludesService;
    }

    [HttpPost]
    [Route("")]
    public IActionResult Post([FromBody] UserAccessExcludesRequest request)
    {
        if (request == null)
        {
            return BadRequest("Request can not be null");
        }

        if (!request.EntityIds.FastAny())
        {
            return BadRequest("EntityIds can not be null");
        }

        // All ids go to the service in one call, and they share one entity type.
        _userAccessExcludesService.Save(request.EntityIds, request.EntityTypes, CurrentUser);

        return Ok();
    }

    [HttpPost]
    [Route("IsExcluded")]
    public IActionResult CheckIsExcluded([FromBody] UserAccessExcludesRequest request)
    {
        if (request == null)
        {
            return BadRequest("Request can not be null");
        }

        if (!request.EntityIds.FastAny())
        {
            return BadRequest("EntityIds can not be null");
        }

        // The service is asked once per id. A request with three ids makes three HasExcludes calls
        // and returns three entries in request order, each repeating the request's entity type.
        var response = new List<EntityAccessExcludedConfig>(request.EntityIds.Count);
        foreach (var entityId in request.EntityIds)
        {
            var isExcluded = _userAccessExcludesService.HasExcludes(entityId, request.EntityTypes, CurrentUser);
            response.Add(new EntityAccessExcludedConfig(entityId, request.EntityTypes, isExcluded));
        }

        return Ok(response);
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete([FromBody] UserAccessExcludesRequest request)
    {
        if (request == null)
        {
            return BadRequest("Request can not be null");
        }

        if (!request.EntityIds.FastAny())
        {
            return BadRequest("EntityIds can not be null");
        }

        _userAccessExcludesService.Remove(request.EntityIds, request.EntityTypes, CurrentUser);

        return Ok();
    }
}

/// <summary>
/// One row of the IsExcluded response, pairing an id with the requested type and the service's
/// answer.
/// </summary>
public record EntityAccessExcludedConfig(
    long EntityId,
    EntityTypes EntityType,
    bool IsExcluded
);
