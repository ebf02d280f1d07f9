/*
 * Reads and saves generic views for the signed-in user by passing requests to the generic view
 * service. Get turns an optional id into the id list the service expects, and Save stores the
 * posted view before echoing it back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Views;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.GenericViews;

namespace Storage.Server.Controllers.Controllers;

[Authorize]
[Route("api/v1/[controller]")]
public class GenericViewController : BaseController
{
    private readonly IGenericViewService _genericViewService;

    public GenericViewController(IGenericViewService genericViewService)
    {
        _genericViewService = genericViewService;
    }

    [HttpGet]
    [Route("")]
    public IActionResult Get(EntityTypes type, long? id = null, string? view = null)
    {
        // Unknown is the zero value of the type, which is also what a missing or unparseable type
        // parameter binds to, so such requests get 400.
        if (type == EntityTypes.Unknown)
        {
            return BadRequest("type  can not be 0");
        }

        // A single id becomes a one-item list; no id passes an empty list.
        var result = _genericViewService.GetForUser(CurrentUser, type, id != null ? new List<long> { id.Value } : new List<long>(), view);
        return Ok(result);
    }

    [HttpPost]
    [Route("")]
    public IActionResult Save([FromBody] GenericView request)
    {
        if (request == null)
        {
            return BadRequest("Request is null or empty");
        }

        // A missing current user throws instead of returning a result, so the exception's
        // InvalidData status decides the response.
        if (CurrentUser == null)
        {
            throw new ApiException(ApiStatusCode.InvalidData);
        }

        _genericViewService.Save(request, CurrentUser);
        // The response echoes the request object as it stands after the service has handled it.
        return Ok(request);
    }
}
