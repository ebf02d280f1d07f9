/*
 * Exposes the current user's custom views through ICustomViewService. The endpoints read one view,
 * list short items, get defaults, save single or bulk views, update a value, reorder and delete.
 * Get, ChangeOrder and Delete take ids from the query and reject out-of-range ids with 400. The
 * save and update paths return 400 for a null body and throw ApiException(NotAcceptable) when
 * there is no current user.
 */
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Views;
using Storage.Server.Services.CustomViews;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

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
        // Zero and negative ids are both rejected here.
        if (id <= 0)
        {
            return BadRequest("Incorrect parameters");
        }
        var item = _customViewService.Get(CurrentUser, id);
        return Ok(item);
    }

    [HttpPost]
    [Route("ShortItems")]
    public IActionResult GetShorts(EntityTypes type, long[] entityIds = null)
    {
        // The enum's default value (0) means no type was supplied and is refused.
        if (type == default)
        {
            return BadRequest("type  can not be 0");
        }
        var items = _customViewService.GetShortItems(CurrentUser, type, entityIds.ToList());
        return Ok(items);
    }

    [HttpGet]
    [Route("GetDefaults")]
    public IActionResult GetDefaults(EntityTypes entityType, string[] types = null)
    {
        if (entityType == default)
        {
            return BadRequest("Incorrect parameters");
        }

        // types is forwarded as bound and may be null.
        var items = _customViewService.GetDefaultItems(entityType, types);

        return Ok(items);
    }

    [HttpPost]
    [Route("Bulk")]
    public IActionResult Save([FromBody] CustomView[] items)
    {
        // FastAny is false for null and for an empty array.
        if (!items.FastAny())
        {
            return BadRequest("Request is null or empty");
        }

        foreach (var bundle in items)
        {
            // Each element goes through the single-item Save, whose result is discarded. Items are
            // saved in order, so if one throws, earlier ones stay saved and later ones are not
            // attempted. A null element's BadRequest is ignored and the loop continues.
            this.Save(bundle);
        }

        return Ok(items);
    }

    [HttpPost]
    [Route("")]
    public IActionResult Save([FromBody] CustomView request)
    {
        if (request == null)
        {
            return BadRequest("Request is null or empty");
        }

        var currentUser = CurrentUser;

        if (currentUser is null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }

        _customViewService.Save(request, currentUser);

        // Echoes the same request object that was passed to the service.
        return Ok(request);
    }

    [HttpPut]
    [Route("Value")]
    public IActionResult SaveValue([FromBody] CustomView request)
    {
        if (request == null)
        {
            return BadRequest("Request is null or empty");
        }

        var currentUser = CurrentUser;

        if (currentUser is null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }

        // Only Id and Value from the body are used; other fields are ignored.
        _customViewService.UpdateValue(request.Id, request.Value, currentUser);

        return Ok();
    }

    [HttpPut]
    [Route("ChangeOrder")]
    public IActionResult ChangeOrder(long id, long order)
    {
        // Only negative ids are refused, so id 0 is passed on to the service.
        if (id < 0)
        {
            return BadRequest("Incorrect parameters");
        }

        var currentUser = CurrentUser;

        if (currentUser is null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }

        _customViewService.ChangeOrder(id, order, currentUser);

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

        _customViewService.Remove(id, this.CurrentUser);
        return Ok();
    }
}
