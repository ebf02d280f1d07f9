/*
 * Manages menu tails under api/v2/MenuTails for signed-in callers. It reads one tail or all of a
 * customer's tails, creates and patches tails with a base64 icon, reorders them, grants and
 * revokes access, and deletes them. Each action validates its input, throwing ApiException with a
 * 400 status, then calls the menu tails service. Every action that changes data clears the whole
 * device settings cache afterwards, so settings built from the old tails are not served again; the
 * read actions leave the cache alone.
 */
using FileStorage.Core.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.MenuTails.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.MenuTails.Dtos;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// Class-level [Authorize] applies to every action below.
/// </summary>
[Authorize]
[Route("api/v2/[controller]")]
public class MenuTailsController : BaseControllerV2
{
    private readonly IMenuTailsService _menuTailsService;
    private readonly IAccessRightsService _accessRightsService;
    /// <summary>
    /// Cache of device settings responses, cleared in full after each change here rather than key
    /// by key.
    /// </summary>
    private readonly Storage.Server.Services.ICache<string, Storage.Server.Controllers.Models.Settings.DeviceSettingsResponse> _settingsCache;

    public MenuTailsController(IMenuTailsService menuTailsService, IAccessRightsService accessRightsService,
        Storage.Server.Services.ICache<string, Storage.Server.Controllers.Models.Settings.DeviceSettingsResponse> settingsCache)
    {
        _menuTailsService = menuTailsService;
        _accessRightsService = accessRightsService;
        _settingsCache = settingsCache;
    }

    [HttpGet("{id:int}")]
    public IActionResult GetMenuTailById(int id)
    {
        // Ids below 1 are rejected before any lookup.
        if (id < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Tail id must be filled.");

        var tail = _menuTailsService.GetTailById(id);
            
        // The tail returned by the service is mapped to the response DTO before it is returned.
        var response = MenuTailResponseDto.MapToMenuTailResponseDto(tail);

        return Ok(response);
    }

    [HttpGet]
    public IActionResult GetMenuTails([FromQuery]int customerId)
    {
        // A missing query value binds as 0 and is rejected here.
        if (customerId < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Param \"customerId\" must be filled.");
            
        var tails = _menuTailsService.GetTails(customerId, false);

        return Ok(tails);
    }

    [HttpPost]
    public IActionResult AddMenuTails([FromBody]AddMenuTailRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled);

        // A request without TitleLocals gets an empty dictionary so the culture entries below can
        // be added.
        if (request.TitleLocals == default)
            request.TitleLocals = new Dictionary<string, string>();

        // TitleRu and TitleEn are written after the locals, so they overwrite any Ru or En entry
        // already in TitleLocals.
        if (!string.IsNullOrWhiteSpace(request.TitleRu))
            request.TitleLocals[CultureConst.Ru] = request.TitleRu;

        if (!string.IsNullOrWhiteSpace(request.TitleEn))
            request.TitleLocals[CultureConst.En] = request.TitleEn;

        // At least one title, in any culture, is required.
        if (request.TitleLocals.FastAny() == false)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Title must be filled.");

        // Null icon data is rejected; an empty string passes here and decodes to no bytes.
        var base64 = request.IconBase64 ?? throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Base64 data must be filled.");
        // Everything up to and including the first comma is dropped, so
        // 'data:<type>;base64,<payload>' keeps only the payload; a string with no comma is decoded
        // whole.
        if (base64.Contains(","))
            base64 = base64.Substring(base64.IndexOf(",", System.StringComparison.Ordinal) + 1);
        // Invalid base64 throws FormatException here rather than an ApiException.
        var imgBytes = System.Convert.FromBase64String(base64);

        var newMenuTail = new Services.MenuTails.Entities.MenuTailModel
        {
            Titles = request.TitleLocals,
            CustomerId = request.CustomerId,
            Module = request.Module,
            TailType = request.TailType,
            RedirectUrl = request.Url,
            IconStream = new MemoryStream(imgBytes)
        };
        
        // The model returned by Upsert, not the one built here, is mapped for the response.
        var newTail = _menuTailsService.Upsert(newMenuTail);
        // Cleared only after Upsert returns; if the save throws, the cache is kept.
        _settingsCache.Clear();
        return Ok(MenuTailResponseDto.MapToMenuTailResponseDto(newTail));
    }

    /// <summary>
    /// The route names the value Id while the parameter is id; route values bind without regard to
    /// case.
    /// </summary>
    [HttpPatch("{Id:int}")]
    public IActionResult UpdateMenuTails(int id, [FromBody]UpdateMenuTailRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled);

        // The stored tail is loaded and changed in place, so fields that are not sent keep their
        // values.
        var exist = _menuTailsService.GetTailById(id);
        if (exist == null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.NotFound, $"Menu tail with id \"{id}\" not found.");
            
        // Only the Ru and En titles can change here; titles in other cultures stay as stored.
        if (!request.TitleRu.IsNullOrEmpty())
            exist.Titles[CultureConst.Ru] = request.TitleRu;

        if (!request.TitleEn.IsNullOrEmpty())
            exist.Titles[CultureConst.En] = request.TitleEn;

        // Null request fields leave the stored values; Url also treats an empty string as not
        // sent.
        exist.Module = request.Module ?? exist.Module;
        exist.TailType = request.TailType ?? exist.TailType;
        exist.CustomerId = request.CustomerId ?? exist.CustomerId;
        exist.RedirectUrl = request.Url.IsNullOrEmpty() ? exist.RedirectUrl : request.Url;
        
        // The icon stream is replaced in both branches: with the decoded bytes when icon data is
        // sent, or with an empty stream when it is not.
        if (!request.IconBase64.IsNullOrEmpty())
        {
            var base64 = request.IconBase64;
            if (base64.Contains(','))
                base64 = base64.Substring(base64.IndexOf(',') + 1);

            var imgBytes = System.Convert.FromBase64String(base64);
            exist.IconStream = new MemoryStream(imgBytes);
        }
        else
            exist.IconStream = new MemoryStream(new byte[0]);
        
        var newTail = _menuTailsService.Upsert(exist);
        _settingsCache.Clear();

        return Ok(MenuTailResponseDto.MapToMenuTailResponseDto(newTail));
    }

    [HttpPost("orders")]
    public IActionResult SetTailsOrders([FromBody] List<MenuTailOrder> orders)
    {
        // A null or empty list does nothing and still returns 204, without clearing the cache.
        if (orders == null || orders.Count < 1) return NoContent();
        _menuTailsService.SetTailsOrder(orders);
        _settingsCache.Clear();
        return NoContent();
    }

    [HttpGet("{id:int}/access")]
    public IActionResult GetGrantAccess(int id)
    {
        if (id < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Tail id must be filled.");

        var response = _menuTailsService.GetGrantAccess(id);
            
        return Ok(response);
    }

    [HttpPost("{id:int}/access")]
    public IActionResult GrantAccess(int id, [FromBody] GrantMenuTailAccessRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled);

        if (id < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Tail id must be filled.");

        // At least one of RoleIds and UserIds must be non-null and non-empty; one empty list is
        // accepted when the other has entries.
        if ((request.RoleIds is not { Count: > 0 }) && (request.UserIds is not { Count: > 0 }))
                throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "RoleIds or UserIds must be filled.");
            
        // Unlike RevokeAccess, the current user is handed to the service along with the grant.
        _menuTailsService.GrantAccess(id, request, CurrentUser);
        _settingsCache.Clear();
        return NoContent();
    }

    /// <summary>
    /// DELETE with a JSON body naming the roles and users to remove.
    /// </summary>
    [HttpDelete("{id:int}/access")]
    public IActionResult RevokeAccess(int id, [FromBody] RevokeMenuTailAccessRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled);

        if (id < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Tail id must be filled.");

        if ((request.RoleIds is not { Count: > 0 } && request.UserIds is not { Count: > 0 })) 
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "RoleIds or UserIds must be filled.");
            
        _menuTailsService.RevokeAccess(id, request);
        _settingsCache.Clear();
        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public IActionResult DeleteMenuTails(int id)
    {
        if (id < 1)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ErrorCode.TailIdMustBeFilled, "Tail id must be filled.");

        // The delete runs before the cache is cleared, so a failing delete leaves the cache
        // intact.
        _menuTailsService.DeleteTail(id);
        
        _settingsCache.Clear();
        return NoContent();
    }
}
