/*
 * Serves HTTP endpoints for shared links: signed-in owners list, edit, fetch by ids and delete
 * their links, while anonymous callers may check rights, read link info or open a link uid.
 * Opening a link first asks the shared-link access service to turn the uid into an access scope.
 * It then validates that scope against the UtmHash cookie and confirms the linked entity lies
 * inside the validated scope before any content is served. Per-type rights, lifetimes and content
 * streams are delegated to the local link service. The last-access date is bumped only after a
 * File, EmailAttachment, ProjectAttachment or Directory response succeeds.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Links;
using Storage.Server.Controllers.Services;
using Storage.Server.Services;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Routes resolve under api/v1/Link; CurrentUser is not declared here and comes from the base
    /// class, and it is null for anonymous calls, which the AllowAnonymous actions check for.
    /// </summary>
    [Route("api/v1/[controller]")]
    public class LinkController : BaseController2
    {
        private readonly IDirectoryService _directoryService;

        private readonly ILinkService _linkService;
        private readonly IUserRepository _userRepository;
        private readonly ILinkItemRepository _linkItemRepository;

        private readonly ILocalLinkService _localLinkService;
        private readonly ISharedLinkAccessService _sharedLinkAccessService;
        private readonly IShortLinkService _shortLinkService;

        /// <summary>
        /// All collaborators are injected and only stored, so the controller keeps no per-request
        /// state of its own.
        /// </summary>
        public LinkController(IDirectoryService directoryService, ILinkService linkService,
            IUserRepository userRepository, ILinkItemRepository linkItemRepository, ILocalLinkService localLinkService,
            ISharedLinkAccessService sharedLinkAccessService,
            IShortLinkService shortLinkService)
        {
            _directoryService = directoryService;
            _linkService = linkService;
            _userRepository = userRepository;
            _linkItemRepository = linkItemRepository;
            _localLinkService = localLinkService;
            _sharedLinkAccessService = sharedLinkAccessService;
            _shortLinkService = shortLinkService;
        }

        /// <summary>
        /// Only the uid and the caller go to the link service; reaching Ok means the service did
        /// not throw.
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("")]
        public IActionResult Delete(string uid)
        {
            _linkService.Delete(uid, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// Builds a link from query parameters for the current user and returns the service's model
        /// unchanged.
        /// </summary>
        [HttpGet]
        [Route("Generate")]
        public IActionResult GenerateLink([FromQuery] GenerateLinkRequest request)
        {
            var model = _localLinkService.GenerateLink(request, CurrentUser);
            return Ok(model);
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("CheckRights")]
        public IActionResult CheckRights([FromQuery] string uid)
        {
            // The order matters: a missing link gives 404 with the uid, or an empty string when
            // uid is null. A RevocationKey link then returns true before the user is checked, so
            // it is open to anonymous callers. Every other type needs a signed-in user.
            var user = CurrentUser;

            var link = _linkService.GetLink(uid);
            if (link == null) return NotFound(uid ?? "");
            if (link.LifeTime == LinkLifeTimeType.RevocationKey) return Ok(true);
            if (user == null)
                throw new ApiException(ApiStatusCode.ApiNotAuthorized, $"Access denied to internal link {uid}");

            // This type-specific check signals denial only by throwing, so reaching the next line
            // means the answer is true.
            _localLinkService.CheckLinkRightsByType(uid, user, link);

            return Ok(true);
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("")]
        public IActionResult GetLink([FromQuery] Storage.Server.Controllers.Models.Links.GetLinkRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            return GetLinkInternal(request);
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("ds")]
        public IActionResult GetLinkDs([FromQuery] Storage.Server.Controllers.Models.Links.GetLinkRequest request)
        {
            // Same pipeline as GetLink, but flagged as a document-server call, which is the only
            // way a DsSingleCall link may be served.
            return GetLinkInternal(request, true);
        }

        /// <summary>
        /// Pipeline order: resolve scope, enforce the ds/non-ds split, validate with the cookie,
        /// check lifetime, check the entity is in scope, then dispatch on entity type.
        /// </summary>
        private IActionResult GetLinkInternal(Storage.Server.Controllers.Models.Links.GetLinkRequest request, bool isDs = false)
        {
            var user = CurrentUser;
            // ResolveAccessScope may return null; the null-conditional turns that into a null link
            // and so a 404.
            var accessScope = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
            var link = accessScope?.Link;
            if (link == null) return NotFound("Link not found");
            // A DsSingleCall link is refused on the plain route, and any link other than
            // DsSingleCall or Day is refused on /ds.
            if (link.LifeTime == LinkLifeTimeType.DsSingleCall)
            {
                if (!isDs)
                    throw new ApiException(ApiStatusCode.BadRequest,
                        $"Can not call LinkId={link.Id} is DS {link.LifeTime}");
            }
            else
            {
                // A Day link is the document server's too: LinkService.GetMapLink sends it to /ds.
                if (isDs && link.LifeTime != LinkLifeTimeType.Day)
                    throw new ApiException(ApiStatusCode.BadRequest,
                        $"Can not call LinkId={link.Id} is not DS {link.LifeTime}");
            }

            // A missing cookie leaves cookieValue null, and the validator receives it that way.
            Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var cookieValue);
            var accessRequest = new SharedLinkAccessValidationRequest
            {
                AccessScope = accessScope,
                CookieValue = cookieValue,
                EntityType = link.EntityType,
                EntityId = link.EntityId
            };
            // A failed validation answers 406 with a body of true rather than an error payload,
            // and IsEntityInsideScope below answers the same way.
            var accessResult = _sharedLinkAccessService.ResolveValidatedScope(accessRequest);
            if (!accessResult.IsValidated)
                return StatusCode(406, new ApiResult<bool>(true));
            var validatedAccessScope = accessResult.ValidatedScope;
                
            // The lifetime check receives the link from the validated scope, not the one resolved
            // from the raw uid.
            _localLinkService.CheckLinkLifetime(HttpContext, request, user, validatedAccessScope.Link);
            if (!_sharedLinkAccessService.IsEntityInsideScope(validatedAccessScope, link.EntityType, link.EntityId))
                return StatusCode(406, new ApiResult<bool>(true));
            
            // The owner is looked up once for all branches; only AuthorizeLink rejects a missing
            // owner, and the other branches receive it possibly null.
            var owner = _userRepository.Get(link.UserId);

            switch (link.EntityType)
            {
                case EntityTypes.AuthorizeLink:

                    if (owner == null) throw new ApiException(ApiStatusCode.BadRequest,  $"User not found {link.UserId}");

                    return _localLinkService.GetAuthRedirectAndAddCookies(HttpContext, request, link, owner);
                case EntityTypes.File:
                    // If the stream comes back null, control breaks out of the switch and ends in
                    // the final 404; AddSecurePolicy has already run either way.
                    var fileStream = _localLinkService.GetFileStreamResult(link, Request.HttpContext.RequestAborted, request.Download);
                    AddSecurePolicy();
                    if (fileStream != null)
                    {
                        _linkService.UpdateLastAccessDate(link.Id);
                        return fileStream;
                    }

                    break;
                case EntityTypes.EmailAttachment:
                    AddSecurePolicy();
                    // The user is passed by ref, so the service may replace it.
                    var emailAttachmentFileStream = _localLinkService.GetEmailAttachmentFileResult(request, ref user, link);
                    if (emailAttachmentFileStream != null)
                    {
                        _linkService.UpdateLastAccessDate(link.Id);
                        return emailAttachmentFileStream;
                    }

                    break;
                case EntityTypes.ProjectAttachment:
                    AddSecurePolicy();
                    var attachmentStream = _localLinkService.GetProjectAttachmentStream(link, user, true);
                    if (attachmentStream != null)
                    {
                        _linkService.UpdateLastAccessDate(link.Id);
                        return attachmentStream;
                    }
                    break;
                // ShortLink and Document share one document stream path, and no last-access update
                // is made here.
                case EntityTypes.ShortLink:
                case EntityTypes.Document:
                    AddSecurePolicy();
                    return _localLinkService.GetDocumentFileStreamResult(HttpContext, request, user, link);
                case EntityTypes.Directory:
                    // The directory is checked for existence first so a dangling link gives 404,
                    // and the tree is built with the validated link as AccessByLink.
                    var directory = _directoryService.GetDirectory(link.EntityId);
                    if (directory == null) return NotFound($"Directory not found {link.EntityId}");

                    var result = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest()
                    {
                        Id = link.EntityId,
                        AccessByLink = validatedAccessScope.Link
                    });

                    _linkService.UpdateLastAccessDate(link.Id);

                    return Ok(result);
                case EntityTypes.EmailMessage:
                    // Email messages and projects are shared through the service with both the
                    // link owner and the caller.
                    var msg = _localLinkService.ShareEntity(HttpContext, owner, user, link);
                    return Ok(msg);
                case EntityTypes.Project:
                    var project = _localLinkService.ShareProject(HttpContext, owner, user, link);
                    return Ok(project);
                default:
                    return NotFound("Link not found");
            }

            // Reached only when a File, EmailAttachment or ProjectAttachment branch got a null
            // result.
            return NotFound("Link not found");
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("Info")]
        public IActionResult Info([FromQuery] GetLinkInfoRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            
            // The model's Uid is the only identifier checked; a null Uid gives 400 before any
            // lookup.
            if (request.Uid == null) return BadRequest("uid or id is not filled");

            var user = CurrentUser;
            var accessScope = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
            // The link is loaded by the scope's NormalizedUid rather than the raw uid. A null
            // scope short-circuits to a null link.
            var link = accessScope == null ? null : _linkService.GetLink(accessScope.NormalizedUid, user, true);
            if (link == null)
            {
                return NotFound("Link not found");
            }

            // An AuthDownload link reports NotAcceptable to anonymous callers before any cookie
            // validation is done.
            if ((link.LifeTime == LinkLifeTimeType.AuthDownload && user == null))
                throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to internal link");

            Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var cookieValue);
            // Same cookie validation and scope check as GetLinkInternal, but Info applies no
            // lifetime check and no ds rule.
            var accessResult = _sharedLinkAccessService.ResolveValidatedScope(new SharedLinkAccessValidationRequest
            {
                AccessScope = accessScope,
                CookieValue = cookieValue,
                EntityType = link.EntityType,
                EntityId = link.EntityId
            });
            if (!accessResult.IsValidated)
                return StatusCode(406, new ApiResult<bool>(true));
            var validatedAccessScope = accessResult.ValidatedScope;
            
            if (!_sharedLinkAccessService.IsEntityInsideScope(validatedAccessScope, link.EntityType, link.EntityId))
                return StatusCode(406, new ApiResult<bool>(true));

            // The response shape is chosen by the service from the link's entity type.
            var result = _localLinkService.GetInfoResponseByLinkEntityType(request, link, user);
            return Ok(result);
        }


        [Authorize]
        [HttpGet]
        [Route("All")]
        public IActionResult GetAll([FromQuery] GetAllLinksRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Paging defaults to offset 0 and 30 items, so Offset 60 with no Count returns items
            // 61 to 90 of the caller's links of the given type.
            var links = _linkItemRepository.GetLinks(CurrentUser.Id, request.Type).Skip(request.Offset ?? 0)
                .Take(request.Count ?? 30).ToList();

            // Aliases are filled in on the page already taken, not on the full list.
            _shortLinkService.PopulateAliases(links);

            return Ok(links);
        }


        /// <summary>
        /// Редактирует ссылку
        /// </summary>
        [Authorize]
        [HttpPut]
        [Route("Edit")]
        public IActionResult Edit([FromBody] EditLinkRequest request)
        {
            // A missing body gives a bare 400; otherwise the service applies the edit for the
            // current user.
            if (request == null)
                return BadRequest();

            var link = _localLinkService.EditLink(request, CurrentUser);
            return Ok(link);
        }

        /// <summary>
        /// Получает список ссылок по массиву идентификаторов
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("GetByIds")]
        public IActionResult GetByIds([FromBody] GetLinksListRequest request)
        {
            // Both Ids and EntityType are required; a null request is caught by the
            // null-conditional.
            if (request?.Ids == null)
                return BadRequest();

            if (!request.EntityType.HasValue)
                return BadRequest("request.EntityType can not be empty");

            var links = _localLinkService.GetLinksByIds(request, CurrentUser);
            return Ok(links);
        }
    }
}
