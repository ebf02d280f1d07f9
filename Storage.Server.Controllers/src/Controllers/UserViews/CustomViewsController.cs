/*
 * Serves a user's custom views: reading one by id, listing short items for an entity type, default
 * items, saving one view or a batch, updating a value, reordering and deleting. Each step is
 * delegated to ICustomViewService. Saving, value updates and reordering throw an Unauthorized
 * ApiException when CurrentUser is null. The other endpoints pass CurrentUser through unchecked,
 * and GetDefaults does not use it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.CustomViews;

namespace Storage.Server.Controllers.Controllers.UserViews;

[Authorize]
[Route("api/v1/[controller]")]
public class CustomViewsController : Common.BaseController
{
    private readonly ICustomViewService _customViewService;

    public CustomViewsController(ICustomViewService customViewService)
    {
        _customViewService = customViewService;
    }

    [HttpGet]
    [Route("")]
    public IActionResult Get(long id)
    {
        // Here an id of 0 is refused, whereas ChangeOrder and Delete refuse only negative ids.
        if (id <= 0)
        {
            return BadRequest("Incorrect parameters");
        }

        var customView = _customViewService.Get(CurrentUser, id);

        return Ok(customView);
    }

    [HttpPost]
    [Route("ShortItems")]
    public IActionResult GetShorts(EntityTypes type, long[] entityIds = null)
    {
        // The enum's default value, 0, stands for a missing type.
        if (type == default)
        {
            return BadRequest("type  can not be 0");
        }

        // Without entityIds the service receives null rather than an empty list.
        var customView = _customViewService.GetShortItems(CurrentUser, type, entityIds?.ToList());

        return Ok(customView);
    }

    [HttpGet]
    [Route("GetDefaults")]
    public IActionResult GetDefaults(EntityTypes entityType, string[] types = null)
    {
        if (entityType == default)
        {
            return BadRequest("Incorrect parameters");
        }

        var customView = _customViewService.GetDefaultItems(entityType, types);

        return Ok(customView);
    }

    [HttpPost]
    [Route("Bulk")]
    public IActionResult Save([FromBody] Contracts.Views.CustomView[] items)
    {
        // A null array throws before the FastAny check, so the BadRequest below answers only a
        // non-null array that FastAny reports as empty.
        ArgumentNullException.ThrowIfNull(items, nameof(items));

        if (!items.FastAny())
        {
            return BadRequest("Request is null or empty");
        }

        // Each item runs through the single-item Save and its result is discarded. A null item is
        // therefore passed over without an error, and a missing user throws only after earlier
        // items were already saved.
        foreach (var request in items)
        {
            Save(request);
        }

        return Ok(items);
    }

    [HttpPost]
    [Route("")]
    public IActionResult Save([FromBody] Contracts.Views.CustomView request)
    {
        if (request == null)
        {
            return BadRequest("Request is null or empty");
        }

        var user = CurrentUser;

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.Unauthorized);
        }

        _customViewService.Save(request, user);

        return Ok(request);
    }

    [HttpPut]
    [Route("Value")]
    public IActionResult SaveValue([FromBody] Contracts.Views.CustomView request)
    {
        if (request == null)
        {
            return BadRequest("Request is null or empty");
        }

        var user = CurrentUser;

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.Unauthorized);
        }

        // Only the Id and Value of the body reach the service; its other fields are not used.
        _customViewService.UpdateValue(request.Id, request.Value, user);

        return Ok();
    }

    [HttpPut]
    [Route("ChangeOrder")]
    public IActionResult ChangeOrder(long id, long order)
    {
        if (id < 0)
        {
            return BadRequest("Incorrect parameters");
        }

        var user = CurrentUser;

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.Unauthorized);
        }

        // The order value is forwarded without any range check.
        _customViewService.ChangeOrder(id, order, user);

        return Ok();
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete(long id)
    {
        if (id < 0)
        {
            return BadRequest("Incorrect parameters");
        }

        _customViewService.Remove(id, CurrentUser);

        return Ok();
    }
}
