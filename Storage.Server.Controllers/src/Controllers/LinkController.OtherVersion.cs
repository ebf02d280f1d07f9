/*
 * Serves shared links over HTTP: creating, editing, listing and deleting them, and resolving a
 * link uid to the content it points at. GetLink and GetLinkDs share GetLinkInternal, which follows
 * a fixed order: resolve the access scope from the uid, validate it with the cookie named by
 * TokenResponseExtension.UtmHash, confirm the entity lies inside the validated scope, and then
 * dispatch on the link's entity type. Info follows the same validation steps but returns link
 * information instead of content. A failed validation is answered with 406 and a boxed true rather
 * than an exception. Most of the work is delegated to the link and access services, and the
 * controller mainly checks input and picks the response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Links;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.Controllers;

[Route("api/v1/[controller]")]
public class LinkController(
    IDirectoryService directoryService,
    ILinkService linkService,
    IUserRepository userRepository,
    ILinkItemRepository linkItemRepository,
    ILocalLinkService localLinkService,
    ISharedLinkAccessService sharedLinkAccessService,
    IShortLinkService shortLinkService)
    : BaseController2
{
    private readonly IDirectoryService _directoryService = directoryService;
    private readonly ILinkService _linkService = linkService;
    private readonly IUserRepository _userRepository = userRepository;
    private readonly ILinkItemRepository _linkItemRepository = linkItemRepository;
    private readonly ILocalLinkService _localLinkService = localLinkService;
    private readonly ISharedLinkAccessService _sharedLinkAccessService = sharedLinkAccessService;
    private readonly IShortLinkService _shortLinkService = shortLinkService;

    [Authorize]
    [HttpDelete]
    [Route("")]
    public IActionResult Delete(string uid)
    {
        // Returns 200 with no body once the service call returns, so any refusal has to come from
        // the service throwing.
        _linkService.Delete(uid, CurrentUser);
        return Ok();
    }

    [HttpGet]
    [Route("Generate")]
    public IActionResult GenerateLink([FromQuery] GenerateLinkRequest request)
    {
        LinkDataModel generatedLink = _localLinkService.GenerateLink(request, CurrentUser);
        return Ok(generatedLink);
    }

    [AllowAnonymous]
    [HttpGet]
    [Route("CheckRights")]
    public IActionResult CheckRights([FromQuery] string uid)
    {
        // CurrentUser may be null here because of AllowAnonymous. A missing link gives 404 with
        // the uid, or an empty string when uid is null. A Visitor link is open to anyone. Every
        // other lifetime needs a signed-in user and then passes the per-type rights check, so true
        // is returned only if that check does not throw.
        var user = CurrentUser;
        LinkItem linkItem = _linkService.GetLink(uid);
        if (linkItem == null) return NotFound(uid ?? "");
        //visitor
        if (linkItem.LifeTime == LinkLifeTimeType.Visitor) return Ok(true);
        //entity
        if (user is null) throw new ApiException(ApiStatusCode.Unauthorized, "Access denied to internal link " + uid);
        _localLinkService.CheckLinkRightsByType(uid, user, linkItem);
        return Ok(true);
    }

    [AllowAnonymous]
    [HttpGet]
    [Route("")]
    public IActionResult GetLink([FromQuery] GetLinkRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GetLinkInternal(request);
    }

    [AllowAnonymous]
    [HttpGet]
    [Route("ds")]
    public IActionResult GetLinkDs([FromQuery] GetLinkRequest request)
    {
        // Runs the same pipeline with isDs set, so this route serves only links whose lifetime is
        // Ds.
        return GetLinkInternal(request, true);
    }

    /// <summary>
    /// isDs must match the link's lifetime exactly. A Ds link requested through the plain route, or
    /// a non-Ds link requested through the ds route, is rejected with BadRequest before any cookie
    /// or scope validation.
    /// </summary>
    private IActionResult GetLinkInternal(GetLinkRequest request, bool isDs = false) // Only ds or only not ds
    {
        // check user
        var user = CurrentUser;

        SharedLinkAccessScope accessScope = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
        // The null-conditional turns both a missing scope and a scope without a link into the same
        // 404.
        var link = accessScope?.Link;
        if (link is null) return NotFound("Link not found");

        // check fixed guards
        if (link.LifeTime == LinkLifeTimeType.Ds)
        {
            if (!isDs) throw new ApiException(ApiStatusCode.BadRequest, $"Can not call LinkId={link.Id} is DS {link.LifeTime}");
        }
        else
        {
            if (isDs) throw new ApiException(ApiStatusCode.BadRequest, $"Can not call LinkId={link.Id} is not DS {link.LifeTime}");
        }

        //visitor or entity using cookies
        HttpContext.Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var cookieValue);
        // If the cookie is absent, cookieValue stays null and is passed as is. The validation
        // request combines the resolved scope with the cookie and the link's own entity.
        SharedLinkAccessValidationResult validationResult = _sharedLinkAccessService.ResolveValidatedScope(new SharedLinkAccessValidationRequest
        {
            AccessScope = accessScope,
            CookieValue = cookieValue,
            EntityType = link.EntityType,
            EntityId = link.EntityId
        });
        if (!validationResult.IsValidated)
        {
            return StatusCode(StatusCodes.Status406NotAcceptable, new Boxed<bool>(true)); //prompt v.2
        }
        SharedLinkAccessScope validatedScope = validationResult.ValidatedScope;

        // The lifetime check uses validatedScope.Link rather than link, so expiry is judged on the
        // link that came out of validation.
        _localLinkService.CheckLinkLifetime(HttpContext, request, user, validatedScope.Link);

        // A validated scope must also contain the target entity; if it does not, the answer is the
        // same 406 that a failed validation gives.
        if (!_sharedLinkAccessService.IsEntityInsideScope(validatedScope, link.EntityType, link.EntityId))
        {
            return StatusCode(StatusCodes.Status406NotAcceptable, new Boxed<bool>(true));
        }

        // The owner is loaded once before the switch and may be null. Only the Authorization case
        // rejects a missing owner; Responsibles and ProjectShare pass it on unchecked.
        var userOwner = _userRepository.Get(link.UserId);

        //call by entity
        switch (link.EntityType)
        {
            case EntityTypes.Authorization:
                if (userOwner == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"User not found {link.UserId}");
                }
                return _localLinkService.GetAuthRedirectAndAddCookies(HttpContext, request, link, userOwner);
            case EntityTypes.Files:
            {
                // AddSecurePolicy runs before the null check, so its headers are set even when no
                // stream is returned. A null result falls through to break and ends in the final
                // 404, and the last access date is updated only when content is returned.
                FileStreamResultLocal result = _localLinkService.GetFileStreamResult(link, Request.HttpContext.RequestAborted, request.Download);

                AddSecurePolicy();

                    if (result is not null)
                    {
                        _linkService.UpdateLastAccessDate(link.Id);
                        return result;
                    }
                }
                break;
            case EntityTypes.Email:
            {
                AddSecurePolicy();
                // user is passed by ref, so the service may reassign the local variable.
                FileStreamResultLocal data = _localLinkService.GetEmailAttachmentFileResult(request, ref user, link);
                if (data is not null)
                {
                    _linkService.UpdateLastAccessDate(link.Id);
                    return data;
                }
                break;
            }
            case EntityTypes.Project:
            {
                AddSecurePolicy();

                var result = _localLinkService.GetProjectAttachmentStream(link, user);
                if (result is not null)
                {
                    _linkService.UpdateLastAccessDate(link.Id);
                    return result;
                }

                break;
            }
            // Both document entity types share one handler, which returns the service result
            // directly without calling UpdateLastAccessDate here, unlike the Files, Email and
            // Project branches.
            case EntityTypes.DocumentFile:
            case EntityTypes.DocumentVersion:
                AddSecurePolicy();
                return _localLinkService.GetDocumentFileStreamResult(HttpContext, request, user, link);
            case EntityTypes.DocumentDirectory:
            {
                var directory = _directoryService.GetDirectory(link.EntityId);
                // A missing directory gives a 404 that names the entity id. Otherwise the tree is
                // requested with the validated link as AccessByLink.
                if (directory == null)
                {
                    return NotFound($"Directory not found {link.EntityId}");
                }

                List<DocumentDirectoryDataModel> result = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest
                {
                    Id = link.EntityId,
                    AccessByLink = validatedScope.Link,
                });
                _linkService.UpdateLastAccessDate(link.Id);
                return Ok(result);
            }
            case EntityTypes.Responsibles:
            {
                // Responsibles and ProjectShare return the service result with 200 and do not
                // update the last access date.
                ShareEntityRequest result = _localLinkService.ShareEntity(HttpContext, userOwner, user, link);
                return Ok(result);
            }
            case EntityTypes.ProjectShare:
            {
                var ds = _localLinkService.ShareProject(HttpContext, userOwner, user, link);
                return Ok(ds);
            }
        }

        //response not created
        return NotFound("Link not found");        
    }

    [AllowAnonymous]
    [HttpGet]
    [Route("Info")]
    public IActionResult Info([FromQuery] GetLinkInfoRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Info rejects a null Uid with 400 before any lookup. Unlike GetLinkInternal it has no Ds
        // gate and no lifetime check. Instead it refuses an Entity-lifetime link to an anonymous
        // caller.
        if (request.Uid == null) return BadRequest("uid or id is not filled");
        //check user
        var user = CurrentUser;
        SharedLinkAccessScope accessScope = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
        // The link is loaded by the scope's NormalizedUid rather than the raw request uid, so both
        // steps refer to the same normalized key.
        LinkItem link = accessScope is null ? null : _linkService.GetLink(accessScope.NormalizedUid, user, true);
        if (link is null) return NotFound("Link not found");

        // check access link
        if (link.LifeTime == LinkLifeTimeType.Entity && user == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to internal link");
        }

        //visitor or entity using cookies
        HttpContext.Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var cookieValue);
        SharedLinkAccessValidationResult validationResult = _sharedLinkAccessService.ResolveValidatedScope(new SharedLinkAccessValidationRequest
        {
            AccessScope = accessScope,
            CookieValue = cookieValue,
            EntityType = link.EntityType,
            EntityId = link.EntityId
        });
        if (!validationResult.IsValidated)
        {
            return StatusCode(StatusCodes.Status406NotAcceptable, new Boxed<bool>(true)); //prompt v.2
        }
        SharedLinkAccessScope validatedScope = validationResult.ValidatedScope;

        if (!_sharedLinkAccessService.IsEntityInsideScope(validatedScope, link.EntityType, link.EntityId))
        {
            return StatusCode(StatusCodes.Status406NotAcceptable, new Boxed<bool>(true));
        }

        // The client IP comes from the API context and is passed as null when no context is
        // attached to the request.
        var result = _localLinkService.GetInfoResponseByLinkEntityType(request, link, user, Request.GetApiContext()?.Ip);
        return Ok(result);
    }

    /// <summary>
    /// Get all links
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("All")]
    public IActionResult GetAll([FromQuery] GetAllLinksRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Paging defaults to Offset 0 and Count 30. For example, Offset 60 with Count unset skips
        // 60 links and returns at most the next 30. Aliases are then filled in only for the
        // returned page.
        List<LinkItem> result = _linkItemRepository
            .GetLinks(CurrentUser.Id, request.Type)
            .Skip(request.Offset ?? 0)
            .Take(request.Count ?? 30)
            .ToList();
        _shortLinkService.PopulateAliases(result);
        return Ok(result);
    }

    /// <summary>
    /// Edit access level & date life time of generated link
    /// </summary>
    [Authorize]
    [HttpPut]
    [Route("Edit")]
    public IActionResult Edit([FromBody] EditLinkRequest request)
    {
        // A missing or unparsable body arrives as null and is answered with 400 before the service
        // is called.
        if (request == null)
        {
            return BadRequest();
        }

        LinkItem result = _localLinkService.EditLink(request, CurrentUser);
        return Ok(result);
    }

    /// <summary>
    /// Get links by ids (do not required uid)
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("GetByIds")]
    public IActionResult GetByIds([FromBody] GetLinksListRequest request)
    {
        // A null request or a null Ids list gives 400, and EntityType is required. An empty Ids
        // list is not rejected here.
        if (request?.Ids == null)
        {
            return BadRequest();
        }

        if (!request.EntityType.HasValue)
        {
            return BadRequest("request.EntityType can not be empty");
        }

        List<LinkItem> result = _localLinkService.GetLinksByIds(request, CurrentUser);
        return Ok(result);
    }
}
