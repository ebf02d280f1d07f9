/*
 * Serves short links: authenticated users list the links for an entity and save new ones through
 * the short-link service. Lookups by uid take one of two paths: the repository path returns an
 * HTML page that redirects in the browser, and the alias resolver answers with an HTTP redirect
 * and needs no login. The repository path passes the stored URL through IsAllowedRedirectUrl
 * before writing it into the page.
 */
using System;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ShortLinkController : BaseController
    {
        private readonly IShortLinkService _shortLinkService;
        private readonly IShortLinkRepository _shortLinkRepository;

        public ShortLinkController(IShortLinkService shortLinkService, IShortLinkRepository shortLinkRepository)
        {
            _shortLinkService = shortLinkService;
            _shortLinkRepository = shortLinkRepository;
        }

        [Authorize]
        [HttpGet]
        [Route("Entity")]
        public IActionResult Get(EntityTypes entityType, long entityId)
        {
            var links = _shortLinkService.GetByEntityId(entityId, entityType, CurrentUser);
            return Ok(links);
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                return BadRequest();
            }

            var item = _shortLinkRepository.GetByUid(uid);
            // A missing record and a URL that fails IsAllowedRedirectUrl both give 404 with the
            // uid as the body, so the caller cannot tell the two cases apart.
            if (item is null || !IsAllowedRedirectUrl(item.Url))
            {
                return NotFound(uid ?? "");
            }

            var targetUrl = JsonSerializer.Serialize(item.Url);

            // location.replace swaps the current history entry, so Back does not return to this
            // interim page.
            return Content("<html><body><form><div></div></form><script>" +
                           $"window.location.replace({targetUrl});" +
                           "</script></body></html>", "text/html");
        }

        [AllowAnonymous]
        [HttpGet("{uid}")]
        public IActionResult Resolve(string uid)
        {
            // A null or empty result from ResolveAlias is reported as 404.
            var url = _shortLinkService.ResolveAlias(uid);

            if (!string.IsNullOrEmpty(url))
            {
                return Redirect(url);
            }

            return NotFound("Link not found");
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] ShortLink request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            var result = _shortLinkService.Save(request, CurrentUser);
            return Ok(result);
        }

        [Authorize]
        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(long id)
        {
            return BadRequest();
        }

        /// <summary>
        /// Returns true for absolute http or https URLs and for relative ones rooted at a single
        /// slash: "/files/1" passes, "//host/x" and "files/1" fail, "javascript:x" fails on its
        /// scheme, and strings that Uri cannot parse fail.
        /// </summary>
        private static bool IsAllowedRedirectUrl(string targetUrl)
        {
            if (!Uri.TryCreate(targetUrl, UriKind.RelativeOrAbsolute, out var uri))
            {
                return false;
            }

            if (!uri.IsAbsoluteUri)
            {
                return targetUrl.StartsWith('/') && !targetUrl.StartsWith("//", StringComparison.Ordinal);
            }

            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }
    }
}
