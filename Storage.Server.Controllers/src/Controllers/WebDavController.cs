/*
 * Serves WebDAV verbs over a catch-all path under two route prefixes, sending each verb either to
 * the WebDAV service or to the static lock store. Every action first normalizes the path and
 * writes the DAV and CORS headers. It then rejects an anonymous caller with 401 and a
 * WWW-Authenticate challenge before any other check. Actions that change a resource also ask the
 * lock store, so a lock held by another user yields 423. LOCK, UNLOCK and PROPPATCH answers are
 * built here, while the other verbs delegate to the service with a base path taken from the
 * request, so returned hrefs match the route actually used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Xml.Linq;
using DevGroup.iCalendar;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.WebDav;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Services.Entities;
using WebDavServiceUtils = Storage.Server.Controllers.Services.Impl.WebDavServiceUtils;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Контроллер WebDAV
    /// </summary>
    [ApiController]
    [Route("DavWWWRoot")]
    [Route("api/v1/[controller]")]
    public class WebDavController : BaseController
    {
        /// <summary>
        /// Every element built or matched in the PROPPATCH and LOCK XML uses this namespace, and
        /// root elements bind the "d" prefix to it.
        /// </summary>
        private static readonly XNamespace Dav = "DAV:";
        private const HttpStatusCode Locked = HttpStatusCode.Locked;
        /// <summary>
        /// Upper bound in bytes (1024 * 1024 = 1,048,576) for XML request bodies; ReadXmlBodyAsync
        /// treats a larger body as absent instead of throwing.
        /// </summary>
        private const long MaxXmlBodySize = 1024 * 1024;
        private readonly IWebDavService _webDavService;
        private readonly string _siteUrl;

        /// <summary>
        /// Конструктор
        /// </summary>
        public WebDavController(IWebDavService webDavService, IMessageSettingsService messageSettingsService)
        {
            // Only the settings service is null-checked; the site URL is read once here and later
            // parsed as an absolute Uri when the authentication challenge is built.
            ArgumentNullException.ThrowIfNull(messageSettingsService);
            _webDavService = webDavService;
            _siteUrl = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
        }

        /// <summary>
        /// Опции запроса
        /// </summary>
        [HttpOptions, Route(""), Route("{*path}")]
        public IActionResult Options()
        {
            // OPTIONS does no user check, so a client can learn the DAV level and allowed methods
            // before authenticating.
            AddHeaders();
            return Ok();
        }

        /// <summary>
        /// Создание каталога
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("MKCOL"), Route("{*path}")]
        public IActionResult MkCol(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            // Through the ?? chain, the lock check runs only for an authenticated user;
            // CheckLocked also returns null for the root, so the root is never reported as locked.
            var actionResult = GetActionResult(CurrentUser) ?? CheckLocked(path);
            if (actionResult != null)
                return actionResult;
            return _webDavService.MkCol(path, CurrentUser, GetResponseBasePath());
        }

        /// <summary>
        /// Получение информации о каталоге/файле
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPFIND"), Route(""), Route("{*path}")]
        public IActionResult PropFind(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;

            // A non-empty path containing ".well" (any case) or matching a client probe path gets
            // 404 without a service call; the root always goes on to the service.
            if (!string.IsNullOrWhiteSpace(path)
                && (path.Contains(".well", StringComparison.OrdinalIgnoreCase)
                    || WebDavServiceUtils.IsClientProbePath(path)))
            {
                return new WebDavResult { StatusCode = HttpStatusCode.NotFound };
            }

            // GetDepth reduces the Depth header to 0 or 1, so "infinity" is served as one level; a
            // null document from the service becomes 404.
            var xml = _webDavService.GetWebDavItem(path, CurrentUser, GetResponseBasePath(), GetDepth());
            return new WebDavResult
            {
                StatusCode = xml != null ? HttpStatusCode.MultiStatus : HttpStatusCode.NotFound,
                Content = xml
            };
        }

        /// <summary>
        /// Загрузка файла
        /// </summary>
        [HttpPut, Route(""), Route("{*path}")]
        public async Task<IActionResult> Put(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;
            // A PUT to the root names no file, so it is refused with 405 before the probe and lock
            // checks.
            if (string.IsNullOrWhiteSpace(path))
                return new WebDavResult { StatusCode = HttpStatusCode.MethodNotAllowed };
            if (WebDavServiceUtils.IsClientProbePath(path))
                return new WebDavResult { StatusCode = HttpStatusCode.Forbidden };
            var lockResult = CheckLocked(path);
            if (lockResult != null)
                return lockResult;

            // The whole body is buffered before WriteFileData runs, so the service gets a complete
            // stream; request cancellation aborts both the buffer creation and the copy.
            MixedMemoryStream fileStream = null;
            try
            {
                fileStream = await MixedMemoryStreamHelper.CreateAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                await Request.Body.CopyToAsync(fileStream, HttpContext.RequestAborted).ConfigureAwait(false);

                return _webDavService.WriteFileData(path, CurrentUser, GetResponseBasePath(), fileStream);
            }
            finally
            {
                // Disposes the buffer whether the write succeeded, threw or was cancelled; the
                // null check covers a failure inside CreateAsync.
                fileStream?.Dispose();
            }
        }

        /// <summary>
        /// Установка свойств объекта
        /// </summary>
        /// <param name="path">путь к объекту</param>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPPATCH", "PATH"), Route("{*path}")]
        public async Task<IActionResult> PropPatch([FromRoute] string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser) ?? CheckLocked(path);
            if (actionResult != null)
                return actionResult;

            // The root counts as a collection; for another path, a found element without a
            // Document is a collection, and this flag is passed to GetResourcePath for the href.
            var isCollection = true;
            if (!string.IsNullOrWhiteSpace(path))
            {
                var element = _webDavService.GetLastElement(path, CurrentUser);
                if (!element.Found)
                    return new WebDavResult { StatusCode = HttpStatusCode.NotFound };
                isCollection = element.Document == null;
            }

            // No property value reaches the service: each property named under set or remove is
            // echoed back empty with 200 OK, and a missing or unreadable body gives an empty prop.
            var body = await ReadXmlBodyAsync().ConfigureAwait(false);
            var prop = new XElement(Dav + "prop");
            // Only the children of DAV prop elements inside DAV set or remove are taken, e.g.
            // <d:set><d:prop><x:color>red</x:color></d:prop></d:set> yields an empty <x:color/>.
            foreach (var element in body?.Root?.Elements().Where(x => x.Name == Dav + "set" || x.Name == Dav + "remove").Elements(Dav + "prop").Elements() ?? Enumerable.Empty<XElement>())
                prop.Add(new XElement(element.Name));

            var response = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "d", Dav.NamespaceName),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", WebDavServiceUtils.GetResourcePath(GetResponseBasePath(), path, isCollection)),
                    new XElement(Dav + "propstat",
                        prop,
                        new XElement(Dav + "status", "HTTP/1.1 200 OK"))));

            return new WebDavResult
            {
                StatusCode = HttpStatusCode.MultiStatus,
                Content = new XDocument(new XDeclaration("1.0", "utf-8", null), response)
            };
        }

        /// <summary>
        /// Установка блокировки
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("LOCK"), Route("{*path}")]
        public async Task<IActionResult> Lock([FromRoute] string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;

            // The root always counts as an existing collection and is never looked up, so element
            // is null only for the root.
            var isRoot = string.IsNullOrWhiteSpace(path);
            var element = isRoot ? null : _webDavService.GetLastElement(path, CurrentUser);
            var exists = isRoot || element.Found;
            var isCollection = isRoot || (element.Found && element.Document == null);
            // The timeout is parsed before the body is read, so a refresh and a new lock use the
            // same requested value.
            var timeout = WebDavLockStore.ParseTimeout(Request.Headers["Timeout"].ToString());
            var body = await ReadXmlBodyAsync().ConfigureAwait(false);
            // A LOCK whose body is empty, oversized or malformed is handled as a refresh and needs
            // a token in the If header; a missing token gives 400 and a failed refresh gives 423.
            if (body?.Root == null)
            {
                var token = WebDavLockStore.ExtractToken(Request.Headers["If"].ToString());
                if (string.IsNullOrWhiteSpace(token))
                    return new WebDavResult { StatusCode = HttpStatusCode.BadRequest };
                var refreshed = WebDavLockStore.Refresh(path, token, CurrentUser.Id, timeout);
                if (refreshed == null)
                    return new WebDavResult { StatusCode = HttpStatusCode.Locked };
                return CreateLockResult(refreshed, path, isCollection, HttpStatusCode.OK);
            }

            // For a path that was not found, the lock goes ahead only when the lookup still gave a
            // Directory; it then answers 201 instead of 200, and otherwise it answers 409.
            if (!exists)
            {
                if (element?.Directory == null)
                    return new WebDavResult { StatusCode = HttpStatusCode.Conflict };
            }

            var owner = body.Root.Element(Dav + "owner");
            // Only "0" or "infinity" reach the store; see NormalizeLockDepth.
            var depth = NormalizeLockDepth(Request.Headers["Depth"].ToString(), isCollection);
            // The owner element is kept as its unformatted XML string, which CreateLockResult
            // parses back into nodes.
            var lockInfo = WebDavLockStore.Lock(path, CurrentUser.Id, timeout, depth, owner?.ToString(SaveOptions.DisableFormatting));
            if (lockInfo == null)
                return new WebDavResult { StatusCode = HttpStatusCode.Locked };
            return CreateLockResult(lockInfo, path, isCollection, exists ? HttpStatusCode.OK : HttpStatusCode.Created);
        }

        /// <summary>
        /// Удаление блокировки
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("UNLOCK"), Route("{*path}")]
        public IActionResult UnLock([FromRoute] string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;

            // The token comes from the Lock-Token header; when Unlock reports false, the answer is
            // 403.
            var token = WebDavLockStore.ExtractToken(Request.Headers["Lock-Token"].ToString());
            var result = WebDavLockStore.Unlock(path, token, CurrentUser.Id);
            return new WebDavResult { StatusCode = result ? HttpStatusCode.NoContent : HttpStatusCode.Forbidden };
        }

        /// <summary>
        /// Чтение файла
        /// </summary>
        [Route("{*path}"), HttpGet, HttpHead]
        public IActionResult GetFile(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;
            // Probe paths get 404 here as they do in PROPFIND; GET and HEAD both run this action.
            if (WebDavServiceUtils.IsClientProbePath(path))
                return new WebDavResult { StatusCode = HttpStatusCode.NotFound };

            return _webDavService.GetFileData(path, CurrentUser);
        }

        /// <summary>
        /// Удаление файла
        /// </summary>
        [Route("{*path}"), HttpDelete]
        public IActionResult Delete(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser) ?? CheckLocked(path);
            if (actionResult != null)
                return actionResult;
            // Deleting the root is refused with 403; this runs after the lock check, which itself
            // skips the root.
            if (string.IsNullOrWhiteSpace(path))
                return new WebDavResult { StatusCode = HttpStatusCode.Forbidden };
            // Locks at and under the path are removed after the service call, whatever status it
            // returned.
            var result = _webDavService.Delete(path, CurrentUser);
            WebDavLockStore.RemoveTree(path);
            return result;
        }

        /// <summary>
        /// Копирование файла или папки
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}"), AcceptVerbs("COPY")]
        public IActionResult Copy(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            var actionResult = GetActionResult(CurrentUser);
            if (actionResult != null)
                return actionResult;
            // A missing source gives 404 before the Destination header is examined; only the
            // destination is lock-checked, since the source is read and not changed.
            if (!_webDavService.GetLastElement(path, CurrentUser).Found)
                return new WebDavResult { StatusCode = HttpStatusCode.NotFound };
            var headers = Request.Headers;
            if (headers.TryGetValue("Destination", out var destination))
            {
                // A destination rejected by IsSupportedDestinationPath is answered with 502.
                if (!WebDavServiceUtils.IsSupportedDestinationPath(destination))
                    return new WebDavResult { StatusCode = HttpStatusCode.BadGateway };

                var destinationPath = ResolveDestinationPath(path, destination);
                // The comparison ignores case, so copying onto the same path in different casing
                // is refused with 403.
                if (string.Equals(path, destinationPath, StringComparison.OrdinalIgnoreCase))
                    return new WebDavResult { StatusCode = HttpStatusCode.Forbidden };
                var lockResult = CheckLocked(destinationPath);
                if (lockResult != null)
                    return lockResult;
                // A directory copy that changes the last segment gets 409, e.g. a/docs to b/docs
                // passes and a/docs to b/papers is refused.
                if (IsUnsupportedDirectoryCopyRename(path, destinationPath))
                    return new WebDavResult { StatusCode = HttpStatusCode.Conflict };
                // Overwrite defaults to true; only the exact value "F" turns it off, so "f" still
                // overwrites.
                var overwrite = !headers.TryGetValue("Overwrite", out var overwriteValue) || overwriteValue != "F";
                return _webDavService.Copy(path, destinationPath, overwrite, CurrentUser, GetResponseBasePath(), GetApiContext());
            }
            else
                return new WebDavResult { StatusCode = HttpStatusCode.BadRequest };
        }

        /// <summary>
        /// Перемещение файла или папки
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}"), AcceptVerbs("MOVE")]
        public IActionResult Move(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            // The source lock is checked before the Destination header is read, so a locked source
            // gives 423 even when the header is missing.
            var actionResult = GetActionResult(CurrentUser) ?? CheckLocked(path);
            if (actionResult != null)
                return actionResult;
            var headers = Request.Headers;
            if (!headers.TryGetValue("Destination", out var destination))
                return new WebDavResult { StatusCode = HttpStatusCode.BadRequest };
            if (!WebDavServiceUtils.IsSupportedDestinationPath(destination))
                return new WebDavResult { StatusCode = HttpStatusCode.BadGateway };

            var destinationPath = ResolveDestinationPath(path, destination);
            // This comparison is ordinal and case-sensitive, so a rename that changes only casing
            // reaches the service.
            if (string.Equals(path, destinationPath, StringComparison.Ordinal))
                return new WebDavResult { StatusCode = HttpStatusCode.Forbidden };
            var destinationLockResult = CheckLocked(destinationPath);
            if (destinationLockResult != null)
                return destinationLockResult;
            var overwrite = !headers.TryGetValue("Overwrite", out var overwriteValue) || overwriteValue != "F";
            var result = _webDavService.Move(path, destinationPath, overwrite, CurrentUser, GetResponseBasePath());
            // Locks on the old path are dropped only when IsSuccessfulStatus accepts the result;
            // no lock is carried to the new path.
            if (IsSuccessfulStatus(result))
                WebDavLockStore.RemoveTree(path);
            return result;
        }

        /// <summary>
        /// Returns null for a signed-in user so callers can chain further checks with ??; a null
        /// user gets 401 with the challenge header.
        /// </summary>
        private WebDavResult GetActionResult(User user)
        {
            if (user == null)
            {
                return new WebDavResult
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                    Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
                    {
                        { "WWW-Authenticate", GetAuthenticateHeaderValue() }
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// Null means go ahead: the root and anonymous callers are never treated as locked, and a
        /// lock held by the current user does not block.
        /// </summary>
        private WebDavResult CheckLocked(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || CurrentUser == null)
                return null;
            var lockInfo = WebDavLockStore.GetLockedByOther(path, CurrentUser.Id);
            if (lockInfo != null)
                return new WebDavResult { StatusCode = HttpStatusCode.Locked };
            return null;
        }

        private WebDavResult CreateLockResult(WebDavLockInfo lockInfo, string path, bool isCollection, HttpStatusCode statusCode)
        {
            // E.g. TimeoutSeconds 3600 gives "Second-3600", used in both the XML body and the
            // Timeout header.
            var timeout = $"Second-{lockInfo.TimeoutSeconds}";
            XElement ownerContent = null;
            if (!string.IsNullOrWhiteSpace(lockInfo.Owner))
            {
                try
                {
                    // An owner string that is not well-formed XML gives an empty owner element
                    // instead of failing the response.
                    ownerContent = XElement.Parse(lockInfo.Owner);
                }
                catch (System.Xml.XmlException)
                {
                    ownerContent = null;
                }
            }

            var activeLock = new XElement(Dav + "activelock",
                new XElement(Dav + "locktype", new XElement(Dav + "write")),
                new XElement(Dav + "lockscope", new XElement(Dav + "exclusive")),
                new XElement(Dav + "depth", lockInfo.Depth ?? "0"),
                new XElement(Dav + "owner", ownerContent?.Nodes()),
                new XElement(Dav + "timeout", timeout),
                new XElement(Dav + "locktoken", new XElement(Dav + "href", lockInfo.Token)),
                new XElement(Dav + "lockroot", new XElement(Dav + "href", WebDavServiceUtils.GetResourcePath(GetResponseBasePath(), path, isCollection))));

            var prop = new XElement(Dav + "prop",
                new XAttribute(XNamespace.Xmlns + "d", Dav.NamespaceName),
                new XElement(Dav + "lockdiscovery", activeLock));

            return new WebDavResult
            {
                StatusCode = statusCode,
                Content = new XDocument(new XDeclaration("1.0", "utf-8", null), prop),
                Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
                {
                    { "Lock-Token", "<" + lockInfo.Token + ">" },
                    { "Timeout", timeout }
                }
            };
        }

        private async Task<XDocument> ReadXmlBodyAsync()
        {
            // An unknown length (null ContentLength) passes this check, so the size is checked
            // again after buffering.
            if (Request.ContentLength == 0 || Request.ContentLength > MaxXmlBodySize)
                return null;
            var buffer = new MemoryStream();
            try
            {
                await Request.Body.CopyToAsync(buffer, HttpContext.RequestAborted).ConfigureAwait(false);
                // Empty and oversized bodies both give null, so callers cannot tell a missing body
                // from one that was too large.
                if (buffer.Length == 0 || buffer.Length > MaxXmlBodySize)
                    return null;
                buffer.Position = 0;
                try
                {
                    return XDocument.Load(buffer);
                }
                catch (System.Xml.XmlException)
                {
                    // Malformed XML is treated like no body: PROPPATCH then returns an empty prop
                    // and LOCK takes the refresh path.
                    return null;
                }
            }
            finally
            {
                buffer?.Dispose();
            }
        }

        private void AddHeaders()
        {
            // Every action except OPTIONS sets these before its checks, so 401, 404 and 423
            // responses carry them too.
            Response.Headers["Access-Control-Allow-Headers"] =
                "Overwrite, Destination, Content-Type, Depth, User-Agent, Translate, Range, Content-Range, Timeout, X-File-Size, X-Requested-With, If-Modified-Since, X-File-Name, Cache-Control, Location, Lock-Token, If";
            Response.Headers["Access-Control-Allow-Methods"] =
                "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            Response.Headers["Access-Control-Expose-Headers"] =
                "DAV, Allow, Public, MS-Author-Via, content-length, Location, ETag, WWW-Authenticate, Lock-Token, Timeout";
            Response.Headers["Allow"] = "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            // Advertises DAV compliance classes 1 and 2; class 2 is the one that covers LOCK and
            // UNLOCK.
            Response.Headers["DAV"] = "1, 2";
            Response.Headers["Public"] =
                "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            Response.Headers["MS-Author-Via"] = "DAV";
        }

        private Microsoft.Extensions.Primitives.StringValues GetAuthenticateHeaderValue()
        {
            // new Uri throws UriFormatException when the setting is not an absolute URI; only its
            // host is passed on.
            var uri = new Uri(_siteUrl);
            return WebDavServiceUtils.GetAuthenticateHeaderValue(uri.Host, HostBaseConstants.IsKerberos);
        }

        private string GetResponseBasePath()
        {
            // Deriving the base from the incoming path keeps hrefs under whichever route prefix
            // the client called.
            return WebDavServiceUtils.GetRequestBasePath(Request.Path);
        }

        private int GetDepth()
        {
            // Only an exact "0" gives 0; a missing header, "1", "infinity" or any other value
            // gives 1.
            var depth = Request.Headers["Depth"].ToString();
            if (string.IsNullOrWhiteSpace(depth))
                return 1;
            if (depth.Equals("0", StringComparison.Ordinal))
                return 0;
            return 1;
        }

        private string ResolveDestinationPath(string sourcePath, string destinationHeader)
        {
            // An empty result from normalization is returned unchanged, with no lookups.
            var destinationPath = WebDavServiceUtils.NormalizeDestinationPath(destinationHeader);
            if (string.IsNullOrWhiteSpace(destinationPath))
                return destinationPath;

            var sourceItem = _webDavService.GetLastElement(sourcePath, CurrentUser);
            // The source name is appended only when the source is a file and the destination is an
            // existing directory, e.g. COPY of a/report.txt to b gives b/report.txt.
            if (sourceItem?.Document == null || string.IsNullOrWhiteSpace(sourceItem.Name))
                return destinationPath;

            var destinationItem = _webDavService.GetLastElement(destinationPath, CurrentUser);
            if (destinationItem.Found && destinationItem.Document == null && destinationItem.Directory != null)
                return WebDavServiceUtils.CombineRelativePath(destinationPath, sourceItem.Name);

            return destinationPath;
        }

        /// <summary>
        /// With no header, files get "0" and collections "infinity"; "0" and "infinity" (any case)
        /// are kept, and any other value, e.g. "1", falls back by resource type.
        /// </summary>
        private static string NormalizeLockDepth(string depth, bool isCollection)
        {
            if (string.IsNullOrWhiteSpace(depth))
            {
                if (!isCollection)
                    return "0";
                return "infinity";
            }
            if (depth.Equals("0", StringComparison.Ordinal))
                return "0";
            if (depth.Equals("infinity", StringComparison.OrdinalIgnoreCase))
                return "infinity";
            if (!isCollection)
                return "0";
            return "infinity";
        }

        /// <summary>
        /// Any 2xx status from WebDavResult, ObjectResult or StatusCodeResult counts as success; a
        /// result with a null status, or of another type, counts as success whenever it is
        /// non-null.
        /// </summary>
        private static bool IsSuccessfulStatus(IActionResult result)
        {
            switch (result)
            {
                case WebDavResult { StatusCode: { } webDavStatus } webDavResult:
                    return (int)webDavStatus >= 200 && (int)webDavStatus < 300;
                case ObjectResult { StatusCode: { } objectStatus } objectResult:
                    return objectStatus >= 200 && objectStatus < 300;
                case StatusCodeResult { StatusCode: { } statusCode } statusCodeResult:
                    return statusCode >= 200 && statusCode < 300;
                default:
                    return result != null;
            }
        }

        /// <summary>
        /// Every action calls this first, so lock checks, lookups and lock-store keys all see the
        /// same path form.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return WebDavServiceUtils.NormalizeRelativePath(path);
        }

        /// <summary>
        /// True only when the source is not a file (its Document is null, and that includes a
        /// source not found) and both last segments are non-empty but differ ordinally; e.g. "Docs"
        /// to "docs" is refused too.
        /// </summary>
        private bool IsUnsupportedDirectoryCopyRename(
            string sourcePath,
            string destinationPath)
        {
            if (_webDavService.GetLastElement(sourcePath, CurrentUser)?.Document != null)
                return false;

            var sourceName = WebDavServiceUtils.GetLastPathSegment(sourcePath);
            var destinationName = WebDavServiceUtils.GetLastPathSegment(destinationPath);

            return !string.IsNullOrWhiteSpace(sourceName)
                && !string.IsNullOrWhiteSpace(destinationName)
                && !string.Equals(sourceName, destinationName, StringComparison.Ordinal);
        }
    }
}
