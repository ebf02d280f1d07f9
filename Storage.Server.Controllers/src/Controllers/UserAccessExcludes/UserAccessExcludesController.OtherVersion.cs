/*
 * Lets the current user save, check and remove access excludes for a set of entity ids of one
 * EntityTypes value, passing each action and CurrentUser to IUserAccessExcludesService. All three
 * endpoints validate the body the same way: a null request or a missing or empty EntityIds list
 * gets 400 before the service is called.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.UserAccessExcludes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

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
            return BadRequest("Request can not be null");

        // FastAny is false for both null and empty lists, so an empty list also gets this "null"
        // message.
        if (!request.EntityIds.FastAny())
            return BadRequest("EntityIds can not be null");

        _userAccessExcludesService.Save(request.EntityIds, request.EntityTypes, CurrentUser);

        return Ok();
    }

    [HttpPost]
    [Route("IsExcluded")]
    public IActionResult CheckIsExcluded([FromBody] UserAccessExcludesRequest request)
    {
        if (request == null)
            return BadRequest("Request can not be null");

        if (!request.EntityIds.FastAny())
            return BadRequest("EntityIds can not be null");

        // Results keep request order, one per id; a duplicate id yields a duplicate entry.
        var result = new List<EntityAccessExcludedConfig>(request.EntityIds.Count);
        foreach (var entityId in request.EntityIds)
        {
            // The service is queried once per id, so the call count grows with the list length.
            var isExcluded = _userAccessExcludesService.HasExcludes(entityId, request.EntityTypes, CurrentUser);

            result.Add(new EntityAccessExcludedConfig(entityId, request.EntityTypes, isExcluded));
        }
        return Ok(result);
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete([FromBody] UserAccessExcludesRequest request)
    {
        if (request == null)
            return BadRequest("Request can not be null");

        if (!request.EntityIds.FastAny())
            return BadRequest("EntityIds can not be null");

        _userAccessExcludesService.Remove(request.EntityIds, request.EntityTypes, CurrentUser);

        return Ok();
    }

    /// <summary>
    /// Response item for IsExcluded; EntityType repeats the request's EntityTypes value unchanged
    /// for every id.
    /// </summary>
    public record EntityAccessExcludedConfig(long EntityId, EntityTypes EntityType, bool IsExcluded);
}
