/*
 * Manages menu tails under api/v2/MenuTails for signed-in callers: it reads one tail or a
 * customer's tails, creates, patches and reorders them, grants and revokes access, and deletes
 * them. Input errors throw ApiException with status 400 and ErrorCode.Validation, while a missing
 * tail on patch uses ErrorCode.NotFound. Create and patch both build titles through MergeTitles,
 * strip any data-URL prefix from the base64 icon, and pass the model to Upsert. Each change clears
 * the whole device settings cache once the service call returns, so device settings built from
 * earlier tails are not served again.
 */
using FileStorage.Core.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Contracts.AccessRights;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.MenuTails.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.MenuTails.Dtos;
using Storage.Server.Services.MenuTails.Entities;

namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// Class-level [Authorize] applies to every action below.
/// </summary>
[Authorize]
[Route("api/v2/[controller]")]
public class MenuTailsController(
    IMenuTailsService menuTailsService,
    IAccessRightsService accessRightsService,
    ICache<string, DeviceSettingsResponse> settingsCache
) : BaseControllerV2
{
    private readonly IMenuTailsService _menuTailsService = menuTailsService;
    private readonly IAccessRightsService _accessRightsService = accessRightsService;
    /// <summary>
    /// Cleared in full after each successful change, never key by key.
    /// </summary>
    private readonly ICache<string, DeviceSettingsResponse> _settingsCache = settingsCache;

    [HttpGet("{id:int}")]
    public IActionResult GetMenuTailById(int id)
    {
        // Ids below 1 fail validation before the service is called.
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Tail id must be filled.");
        }

        MenuTailModel model = _menuTailsService.GetTailById(id);

        return Ok(MenuTailResponseDto.MapToMenuTailResponseDto(model));
    }

    [HttpGet]
    public IActionResult GetMenuTails([FromQuery] int customerId)
    {
        // A missing query value binds as 0 and is rejected here.
        if (customerId < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Param \"customerId\" must be filled.");
        }

        var result = _menuTailsService.GetTails(customerId, false);

        return Ok(result);
    }

    [HttpPost]
    public IActionResult AddMenuTails([FromBody] AddMenuTailRequest request)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation);
        }

        // Titles start from a fresh dictionary, and the request's TitleLocals is only read, never
        // changed.
        var titles = new Dictionary<string, string>();
        MergeTitles(titles, request.TitleLocals, request.TitleRu, request.TitleEn);
        // At least one title, in any culture, must remain after merging.
        if (!titles.FastAny())
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Title must be filled.");
        }

        // Null icon data is rejected; an empty string passes and decodes to an empty icon.
        string base64Data = request.IconBase64 ??
                            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                                "Base64 data must be filled.");

        // Drops everything through the first comma, so 'data:<type>;base64,<payload>' keeps only
        // the payload; input without a comma is decoded whole.
        if (base64Data.Contains(','))
        {
            base64Data = base64Data[(base64Data.IndexOf(',') + 1)..];
        }

        // Malformed base64 throws FormatException rather than an ApiException.
        byte[] bytes = Convert.FromBase64String(base64Data);

        var model = new MenuTailModel
        {
            Titles = titles,
            CustomerId = request.CustomerId,
            Module = request.Module,
            TailType = request.TailType,
            RedirectUrl = request.Url,
            IconStream = new MemoryStream(bytes)
        };

        // The model returned by Upsert, not the one built here, is mapped for the response.
        var returnModel = _menuTailsService.Upsert(model);

        // Runs only after Upsert returns, so a failed save keeps the cache.
        _settingsCache.Clear();

        return Ok(MenuTailResponseDto.MapToMenuTailResponseDto(returnModel));
    }

    /// <summary>
    /// The route names the value Id while the parameter is id; route values bind without regard to
    /// case.
    /// </summary>
    [HttpPatch("{Id:int}")]
    public IActionResult UpdateMenuTails(int id, [FromBody] UpdateMenuTailRequest request)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation);
        }

        var model = _menuTailsService.GetTailById(id);
        if (model == null)
        {
            // A missing tail is reported with status 400 and ErrorCode.NotFound.
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.NotFound,
                $"Menu tail with id \"{id}\" not found.");
        }

        // A stored tail with no titles gets an empty dictionary so MergeTitles can write into it;
        // stored titles that the request does not name are kept.
        model.Titles ??= [];
        MergeTitles(model.Titles, request.TitleLocals, request.TitleRu, request.TitleEn);

        // Null request fields keep the stored values; Url also treats an empty string as not sent.
        model.Module = request.Module ?? model.Module;
        model.TailType = request.TailType ?? model.TailType;
        model.CustomerId = request.CustomerId ?? model.CustomerId;

        model.RedirectUrl = request.Url.IsNullOrEmpty() ? model.RedirectUrl : request.Url;

        // The icon stream is replaced in both branches: with the decoded bytes when icon data is
        // sent, and with an empty stream otherwise.
        if (!string.IsNullOrEmpty(request.IconBase64))
        {
            var base64Data = request.IconBase64;
            if (base64Data.Contains(',', StringComparison.Ordinal))
            {
                base64Data = base64Data[(base64Data.IndexOf(',') + 1)..];
            }

            var bytes = Convert.FromBase64String(base64Data);

            model.IconStream = new MemoryStream(bytes);
        }
        else
        {
            model.IconStream = new MemoryStream([]);
        }

        var returnModel = _menuTailsService.Upsert(model);

        _settingsCache.Clear();

        return Ok(MenuTailResponseDto.MapToMenuTailResponseDto(returnModel));
    }

    [HttpPost("orders")]
    public IActionResult SetTailsOrders([FromBody] ICollection<MenuTailOrder> orders)
    {
        // A null or empty list returns 204 without calling the service or clearing the cache.
        if (orders == null || orders.Count < 1)
        {
            return NoContent();
        }

        _menuTailsService.SetTailsOrder(orders);

        _settingsCache.Clear();

        return NoContent();
    }

    [HttpGet("{id:int}/access")]
    public IActionResult GetGrantAccess(int id)
    {
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Tail id must be filled.");
        }

        AccessRightsResponse result = _menuTailsService.GetGrantAccess(id);

        return Ok(result);
    }

    [HttpPost("{id:int}/access")]
    public IActionResult GrantAccess(int id, [FromBody] GrantMenuTailAccessRequest request)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation);
        }

        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation, "Tail id must be filled.");
        }

        // Passes when either list has at least one entry; both null or both empty is rejected.
        if ((request.RoleIds == null || request.RoleIds.Count < 1) &&
            (request.UserIds == null || request.UserIds.Count < 1))
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "RoleIds or UserIds must be filled.");
        }

        // The current user goes to the service with the grant, which RevokeAccess does not do.
        _menuTailsService.GrantAccess(id, request, CurrentUser);

        _settingsCache.Clear();

        return NoContent();
    }

    [HttpDelete("{id:int}/access")]
    public IActionResult RevokeAccess(int id, [FromBody] RevokeMenuTailAccessRequest request)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation);
        }
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Tail id must be filled.");
        }

        if ((request.RoleIds == null || request.RoleIds.Count < 1) &&
            (request.UserIds == null || request.UserIds.Count < 1))
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "RoleIds or UserIds must be filled.");
        }

        _menuTailsService.RevokeAccess(id, request);

        _settingsCache.Clear();

        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public IActionResult DeleteMenuTails(int id)
    {
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, ErrorCode.Validation,
                "Tail id must be filled.");
        }

        // The delete runs before the cache is cleared, so a failing delete leaves the cache
        // intact.
        _menuTailsService.DeleteTail(id);

        _settingsCache.Clear();

        return NoContent();
    }

    /// <summary>
    /// Writes titles into the target in two steps: first every entry returned by
    /// MenuTailTitles.NormalizeAndValidate for titleLocals, then TitleRu and TitleEn, each only for
    /// a culture the normalized locals lack, so locals take precedence. Target keys that nothing
    /// writes stay as they are. Example: if the normalized locals hold only a Ru entry and TitleRu
    /// and TitleEn are both set, that Ru entry is kept and TitleEn adds the En entry.
    /// </summary>
    private static void MergeTitles(
        Dictionary<string, string> titles,
        IDictionary<string, string>? titleLocals,
        string? titleRu,
        string? titleEn)
    {
        var normalized = MenuTailTitles.NormalizeAndValidate(titleLocals);
        foreach (var (key, value) in normalized)
        {
            titles[key] = value;
        }

        // The check looks at the normalized dictionary, not the target, so a Ru title already
        // stored on an updated tail is still overwritten by a non-blank TitleRu.
        if (!string.IsNullOrWhiteSpace(titleRu) && !normalized.ContainsKey(CultureConst.Ru))
        {
            titles[CultureConst.Ru] = titleRu!;
        }

        if (!string.IsNullOrWhiteSpace(titleEn) && !normalized.ContainsKey(CultureConst.En))
        {
            titles[CultureConst.En] = titleEn!;
        }
    }
}
