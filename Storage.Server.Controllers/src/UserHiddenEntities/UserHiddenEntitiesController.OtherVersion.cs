/*
 * Authorized endpoints at api/v1/UserHiddenEntities let the current user hide an entity (POST) or
 * unhide it (DELETE). Both take a UserHiddenEntitiesRequest body and pass its id and type to the
 * hidden-entities service together with CurrentUser.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.UserHiddenEntities.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserHiddenEntities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.UserHiddenEntities;

[Authorize]
[Route("api/v1/[controller]")]
public class UserHiddenEntitiesController : BaseController
{
    private readonly IUserHiddenEntitiesService _userHiddenEntitiesService;
    private readonly ICache<string, List<DocumentDirectoryDataModel>> _directoryCache;

    public UserHiddenEntitiesController(IUserHiddenEntitiesService userHiddenEntitiesService)
    {
        _userHiddenEntitiesService = userHiddenEntitiesService;
    }

    [HttpPost]
    [Route("")]
    public IActionResult Add([FromBody] UserHiddenEntitiesRequest request)
    {
        // A missing body gets a 400 response and never reaches the service.
        if (request == null)
            return BadRequest("Request can not be null");

        // Records the hide mark for CurrentUser; the 200 response carries no body.
        _userHiddenEntitiesService.Save(request.EntityId, request.EntityType, CurrentUser);
        return Ok();
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete([FromBody] UserHiddenEntitiesRequest request)
    {
        // Same null check as Add; DELETE also reads its request from the body.
        if (request == null)
            return BadRequest("Request can not be null");

        _userHiddenEntitiesService.Remove(request.EntityId, request.EntityType, CurrentUser);
        return Ok();
    }
}
