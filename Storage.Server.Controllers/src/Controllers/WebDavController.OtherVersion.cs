/*
 * Serves WebDAV over HTTP for clients that browse and edit stored documents. It maps each WebDAV
 * verb to an action reachable under two route prefixes. Every action runs the same steps in order:
 * normalize the route path, write the fixed CORS and DAV headers, answer 401 with an
 * authentication challenge when there is no current user, then call the WebDAV service or build
 * the reply here. LOCK, UNLOCK and PROPPATCH only look the resource up through the service and
 * build their replies in this class. COPY and MOVE resolve the Destination header into a relative
 * path and then choose between rename, copy, and copy followed by delete. The only state kept
 * across calls is the injected service and the site address read at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.WebDav;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Rest контроллер для браузеров
    /// </summary>
    [ApiController]
    [Route("DavWWWRoot")]
    [Route("api/v1/[controller]")]
    public class WebDavController : BaseController
    {
        /// <summary>
        /// Used when the Timeout header is missing or in a form NormalizeTimeout does not accept.
        /// In WebDAV timeout syntax it means 600 seconds.
        /// </summary>
        private const string DefaultLockTimeout = "Second-600";
        /// <summary>
        /// Depth handed to the service when a PROPFIND asks for "Depth: infinity", so an unbounded
        /// request becomes a bounded one.
        /// </summary>
        private const int MaxSupportedDepth = 255;
        /// <summary>
        /// Сервис для работы с WebDAV-ресурсами
        /// </summary>
        private readonly IWebDavService _webDavService;
        /// <summary>
        /// Адрес сайта
        /// </summary>
        private readonly string _siteUrl;

        /// <summary>
        /// Создает новый экземпляр WebDavController с указанным сервисом WebDAV и сервисом параметров сообщений.
        /// </summary>
        /// <param name="webDavService">Сервис для работы с WebDAV-ресурсами.</param>
        /// <param name="messageSettingsService">Сервис для получения параметров сообщений и настроек сайта.</param>
        /// <exception cref="System.ArgumentNullException">Если messageSettingsService равен null.</exception>
        public WebDavController(IWebDavService webDavService, IMessageSettingsService messageSettingsService)
        {
            // Only the settings service is checked because it is used right away to read the site
            // address.
            ArgumentNullException.ThrowIfNull(messageSettingsService);
            
            _webDavService = webDavService;
            // Read once per controller instance; it later supplies the host for the Basic realm in
            // 401 challenges.
            _siteUrl = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
        }

        /// <summary>
        /// Метод возвращает информацию о ресурсе
        /// </summary>
        /// <returns>Информацию о ресурсе</returns>
        [HttpOptions]
        [Route("")]
        [Route("{*path}")]
        public IActionResult Options()
        {
            // Headers are set before the user check, so even a 401 reply advertises the allowed
            // methods and DAV compliance.
            AddHeaders();
            // A non-null result means no user is signed in, and every action returns it unchanged.
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // OPTIONS has no body; clients learn the server's capabilities only from the headers
            // set by AddHeaders.
            return Ok();
        }

        /// <summary>
        /// Метод создает коллекцию
        /// </summary>
        /// <returns>Информацию о ресурсе</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}")]
        [AcceptVerbs("MKCOL")]
        public IActionResult MkCol(string path)
        {
            // The route value is normalized once, so every service call and comparison in the
            // action sees the same relative form.
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The service builds the whole response. The base path is what it uses to form hrefs
            // in the reply.
            IActionResult result = _webDavService.MkCol(path, CurrentUser, GetResponseBasePath());
            return result;
        }

        /// <summary>
        /// Метод возвращает информацию о ресурсе
        /// </summary>
        /// <returns>Информацию о ресурсе</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}")]
        [Route("")]
        [AcceptVerbs("PROPFIND")]
        public IActionResult PropFind(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // A path containing ".well", in any letter case, is answered with 404 before the
            // service is asked, so such probes never reach a storage lookup.
            if (!string.IsNullOrWhiteSpace(path) && path.Contains(".well", StringComparison.OrdinalIgnoreCase))
                return new WebDavResult { StatusCode = System.Net.HttpStatusCode.NotFound };

            // Depth comes from GetDepth: a missing or unrecognized header gives 1, "0" gives 0,
            // and "infinity" gives MaxSupportedDepth.
            XDocument? res = _webDavService.GetWebDavItem(path, CurrentUser, GetResponseBasePath(), GetDepth());
            // A null document from the service means not found. Otherwise the XML is sent as 207
            // Multi-Status.
            return new WebDavResult { StatusCode = res != null ? System.Net.HttpStatusCode.MultiStatus : System.Net.HttpStatusCode.NotFound, Content = res };
        }

        /// <summary>
        /// Метод записывает документ
        /// </summary>
        /// <returns>Информацию о ресурсе</returns>
        [HttpPut]
        [Route("")]
        [Route("{*path}")]
        public IActionResult Put(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The whole request body is buffered into a temporary stream before the service sees
            // it, so the service receives the complete upload rather than the live request stream.
            var tmpStream = MixedMemoryStreamHelper.CreateAsync().Result;
            Request.Body.CopyToAsync(tmpStream).Wait();

            // The service decides the status code of the write, and its result is returned as is.
            IActionResult res = _webDavService.WriteFileData(path, CurrentUser,  GetResponseBasePath(), tmpStream);
            return res;
        }

        /// <summary>
        /// Метод обрабатывает запрос на изменение свойств ресурса
        /// </summary>
        /// <returns>Информация о ресурсе</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPPATCH")]
        [AcceptVerbs("PATH")]
        [Route("{*path}")]
        public IActionResult PropPatch([FromRoute] string path)
        {
            // The request body is never read here, so no submitted property change is applied.
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The reply is the depth-0 property listing of the resource: 207 if the service finds
            // it, 404 if not.
            XDocument? res = _webDavService.GetWebDavItem(path, CurrentUser, GetResponseBasePath(), 0);
            return new WebDavResult { StatusCode = res != null ? System.Net.HttpStatusCode.MultiStatus : System.Net.HttpStatusCode.NotFound, Content = res };
        }

        /// <summary>
        /// Метод устанавливает блокировку ресурса
        /// </summary>
        /// <returns>Информация о блокировке ресурса</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("LOCK")]
        [Route("{*path}")]
        public IActionResult Lock([FromRoute] string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // One lookup serves two purposes: it checks that the resource exists and tells a
            // document from a collection.
            WebDavFoundItem foundItem = _webDavService.GetLastElement(path, CurrentUser);
            // An empty path is the root, which skips the existence check, so a LOCK on the root
            // always gets a lock reply.
            if (!string.IsNullOrWhiteSpace(path) && !foundItem.Found)
                return new WebDavResult { StatusCode = System.Net.HttpStatusCode.NotFound };

            // The root and any found item without a Document count as collections. This choice
            // sets the default depth and the form of the lock root href.
            bool isCollection = string.IsNullOrWhiteSpace(path) || foundItem.Document == null;
            // A new urn:uuid token is generated for every LOCK and sent in both the body and the
            // Lock-Token header. This method does not pass it to the service.
            string lockToken = $"urn:uuid:{Guid.NewGuid()}";
            // Example: "Second-3600" is echoed unchanged and "infinite" becomes "Infinite".
            // "Infinite, Second-4100" falls back to "Second-600" because it neither equals
            // "Infinite" nor starts with "Second-".
            string timeout = NormalizeTimeout(Request.Headers["Timeout"].ToString());
            // Example: with no Depth header, a document gets "0" and a collection gets "infinity".
            // A value such as "2" is treated like a missing header.
            string depth = NormalizeLockDepth(Request.Headers["Depth"].ToString(), isCollection);
            string resourcePath = WebDavServiceUtils.GetResourcePath(GetResponseBasePath(), path, isCollection);
            // Every element uses the "DAV:" namespace so clients parse the body as a standard
            // WebDAV lockdiscovery.
            XNamespace ns = "DAV:";
            XElement activeLock = new XElement(ns + "activelock",
                new XElement(ns + "lockscope", new XElement(ns + "exclusive")),
                new XElement(ns + "locktype", new XElement(ns + "write")),
                new XElement(ns + "depth", depth),
                new XElement(ns + "timeout", timeout),
                new XElement(ns + "owner"),
                new XElement(ns + "locktoken", new XElement(ns + "href", lockToken)),
                new XElement(ns + "lockroot", new XElement(ns + "href", resourcePath)));
            // The body holds one activelock, which always reports an exclusive write lock with an
            // empty owner.
            XElement prop = new XElement(ns + "prop", new XElement(ns + "lockdiscovery", activeLock));
            XDocument content = new XDocument(new XDeclaration("1.0", "utf-8", null), prop);
            // The Timeout header repeats the normalized value used in the body, so the header and
            // the XML agree.
            return new WebDavResult
            {
                StatusCode = System.Net.HttpStatusCode.OK,
                Content = content,
                Headers = new Dictionary<string, StringValues>
                {
                    { "Lock-Token", $"<{lockToken}>" },
                    { "Timeout", timeout },
                }
            };
        }

        /// <summary>
        /// Метод снимает блокировку ресурса
        /// </summary>
        /// <returns>Информация о снятии блокировки ресурса</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("UNLOCK")]
        [Route("{*path}")]
        public IActionResult UnLock([FromRoute] string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // UNLOCK only checks existence; no Lock-Token header is read.
            WebDavFoundItem foundItem = _webDavService.GetLastElement(path, CurrentUser);
            // The root or a found resource gives 204 No Content; anything else gives 404.
            bool found = string.IsNullOrWhiteSpace(path) || foundItem.Found;
            return new WebDavResult
            {
                StatusCode = found ? System.Net.HttpStatusCode.NoContent : System.Net.HttpStatusCode.NotFound,
            };
        }

        /// <summary>
        /// Метод читает документ, а также возвращает информацию о документе
        /// </summary>
        /// <returns>Документ</returns>
        [Route("{*path}")]
        [HttpGet]
        [HttpHead]
        public IActionResult GetFile(string path)
        {
            // The same action serves both GET and HEAD.
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The service builds the file result for both verbs, and it is returned unchanged.
            IActionResult res = _webDavService.GetFileData(path, CurrentUser);
            return res;
        }

        /// <summary>
        /// Метод удаляет ресурс
        /// </summary>
        [Route("{*path}")]
        [HttpDelete]
        public IActionResult Delete(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The service's result, including its status code, is returned unchanged.
            IActionResult res = _webDavService.Delete(path, CurrentUser);
            return res;
        }

        /// <summary>
        /// Метод копирует ресурс
        /// </summary>
        /// <returns>Информация о копировании</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}")]
        [AcceptVerbs("COPY")]
        public IActionResult Copy(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;
            
            // The source must exist before the Destination header is examined. A missing source
            // therefore gives 404 even when the header is absent or unsupported.
            if (!_webDavService.GetLastElement(path, CurrentUser).Found)
                return new WebDavResult { StatusCode = System.Net.HttpStatusCode.NotFound };

            var headerDictionary = Request.Headers;
            if (headerDictionary.TryGetValue("Destination", out StringValues uri))
            {
                // A destination that fails the utility check is rejected with 400 before any path
                // resolution.
                if (!WebDavServiceUtils.IsSupportedDestinationPath(uri))
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.BadRequest };

                // When the destination is an existing folder, the source name is appended to it;
                // see ResolveDestinationPath.
                string destinationPath = ResolveDestinationPath(path, uri!);
                // A copy onto its own path, compared without regard to letter case, is refused
                // with 412 Precondition Failed.
                if (string.Equals(path, destinationPath, StringComparison.OrdinalIgnoreCase))
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.PreconditionFailed };

                // A folder may be copied only if its last name stays the same. Example: "reports"
                // to "archive/reports" passes, but "reports" to "archive/old" gives 409 Conflict.
                if (IsUnsupportedDirectoryCopyRename(path, destinationPath))
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.Conflict };

                // Overwrite defaults to true: with the header absent, or any value other than
                // exactly "F", an existing target may be replaced.
                bool overwrite = !headerDictionary.TryGetValue("Overwrite", out StringValues replaceStr) || replaceStr != "F";
                
                // Besides the base path, the service receives the API context; its result is
                // returned unchanged.
                IActionResult res = _webDavService.Copy(path, destinationPath, overwrite, CurrentUser, GetResponseBasePath(), GetApiContext());
                return res;
            }
            // A COPY without a Destination header gets 400.
            return new WebDavResult { StatusCode = System.Net.HttpStatusCode.BadRequest };
        }
        
        /// <summary>
        /// Метод перемещает ресурс
        /// </summary>
        /// <returns>Информация о перемещении</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}")]
        [AcceptVerbs("MOVE")]
        public IActionResult Move(string path)
        {
            path = NormalizePath(path);
            AddHeaders();
            WebDavResult? forbidResult = GetActionResult(CurrentUser);
            if (forbidResult != null)
                return forbidResult;

            // The found item is kept because later branches need to know whether the source is a
            // document or a folder.
            WebDavFoundItem foundItem = _webDavService.GetLastElement(path, CurrentUser);
            if (!foundItem.Found)
                return new WebDavResult { StatusCode = System.Net.HttpStatusCode.NotFound };

            var headerDictionary = Request.Headers;
            if (headerDictionary.TryGetValue("Destination", out StringValues uri))
            {
                if (!WebDavServiceUtils.IsSupportedDestinationPath(uri))
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.BadRequest };

                string destinationPath = ResolveDestinationPath(path, uri!);
                // A move onto its own path does nothing and is answered with 204. COPY answers the
                // same case with 412.
                if (string.Equals(path, destinationPath, StringComparison.OrdinalIgnoreCase))
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.NoContent };

                // Same Overwrite rule as in COPY: only an exact "F" disables replacing.
                bool overwrite = !headerDictionary.TryGetValue("Overwrite", out StringValues replaceStr) || replaceStr != "F";
                // When source and destination share a parent folder, the move is done as a rename
                // in place. Otherwise it is done as a copy followed by deleting the source.
                if (WebDavServiceUtils.HasSameParentDirectory(path, destinationPath))
                {
                    // The target is looked up to decide whether an existing item must be replaced
                    // first.
                    WebDavFoundItem destinationItem = _webDavService.GetLastElement(destinationPath, CurrentUser);
                    if (destinationItem.Found)
                    {
                        // With "Overwrite: F", an existing target stops the rename with 412.
                        if (!overwrite)
                            return new WebDavResult { StatusCode = System.Net.HttpStatusCode.PreconditionFailed };

                        // Replacement happens only document over document. If either side is a
                        // collection, the rename is refused with 409.
                        if (foundItem.Document == null || destinationItem.Document == null)
                            return new WebDavResult { StatusCode = System.Net.HttpStatusCode.Conflict };

                        // The existing target is deleted first so the rename can take its name.
                        _webDavService.Delete(destinationPath, CurrentUser);
                    }

                    // The rename result is returned directly to the client.
                    return _webDavService.Rename(path, destinationPath, CurrentUser, GetResponseBasePath());
                }

                // A folder can only be renamed within its own parent. Moving it anywhere else is
                // refused with 409.
                if (foundItem.Document == null)
                    return new WebDavResult { StatusCode = System.Net.HttpStatusCode.Conflict };

                IActionResult copyResult = _webDavService.Copy(path, destinationPath, overwrite, CurrentUser, GetResponseBasePath(), GetApiContext());
                // The source is deleted only when the copy reports a 2xx status, so a failed copy
                // leaves the source where it was.
                if (IsSuccessfulStatus(copyResult))
                    _webDavService.Delete(path, CurrentUser);

                // The client sees the copy's status, not the delete's.
                return copyResult;
            }
            // A MOVE without a Destination header gets 400.
            return new WebDavResult { StatusCode = System.Net.HttpStatusCode.BadRequest };

        }

        
        /// <summary>
        /// Метод проверяет права доступа на указания маршрута и устанавливает результат
        /// </summary>
        private WebDavResult? GetActionResult(Contracts.Models.User user)
        {
            // Only the presence of a user is checked. A null user yields 401 with a
            // WWW-Authenticate challenge.
            if (user == null)
                return new WebDavResult
                 {
                    StatusCode = System.Net.HttpStatusCode.Unauthorized,
                    Headers = new Dictionary<string, StringValues>
                    {
                        { "WWW-Authenticate", GetAuthenticateHeaderValue() }
                    }
                };
            // Null tells the calling action to carry on with the request.
            return null;
        }

        /// <summary>
        /// Метод устанавливает заголовки
        /// </summary>
        private void AddHeaders()
        {
            // Lists the request headers WebDAV clients send, such as Destination, Overwrite,
            // Depth, Timeout, Lock-Token and If, so browser clients may send them cross-origin.
            Response.Headers["Access-Control-Allow-Headers"] = "Overwrite, Destination, Content-Type, Depth, User-Agent, Translate, Range, Content-Range, Timeout, X-File-Size, X-Requested-With, If-Modified-Since, X-File-Name, Cache-Control, Location, Lock-Token, If";
            Response.Headers["Access-Control-Allow-Methods"] = "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            // Exposes the reply headers clients must be able to read, including Lock-Token and
            // Timeout from LOCK.
            Response.Headers["Access-Control-Expose-Headers"] = "DAV, Allow, Public, MS-Author-Via, content-length, Location, ETag, WWW-Authenticate, Lock-Token, Timeout";
            Response.Headers["Allow"] = "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            // "1, 2" advertises WebDAV compliance classes 1 and 2; class 2 is the one that covers
            // LOCK and UNLOCK.
            Response.Headers["DAV"] = "1, 2";
            Response.Headers["Public"] = "OPTIONS, PROPFIND, PROPPATCH, MKCOL, GET, HEAD, PUT, DELETE, COPY, MOVE, LOCK, UNLOCK";
            // Tells Microsoft authoring clients to use WebDAV for this resource.
            Response.Headers["MS-Author-Via"] = "DAV";
        }

        /// <summary>
        /// Метод получает значение хидера
        /// </summary>
        private StringValues GetAuthenticateHeaderValue()
        {
            // Only the host part of the configured site address goes into the realm.
            string host = new Uri(_siteUrl).Host;
            // With Kerberos enabled, two WWW-Authenticate values are sent: Negotiate first, then
            // Basic.
            if (HostBaseConstants.IsKerberos)
                return new StringValues(new string[] { "Negotiate", $"Basic realm=\"{host}\"" });

            // Without Kerberos, a single Basic challenge is sent.
            return $"Basic realm=\"{host}\"";
        }

        /// <summary>
        /// Computed from each request's path rather than stored, and passed to every service call
        /// that builds hrefs.
        /// </summary>
        private string GetResponseBasePath()
        {
            return WebDavServiceUtils.GetRequestBasePath(Request.Path);
        }

        private int GetDepth()
        {
            // An empty header and an unrecognized value both end up as 1.
            string depthValue = Request.Headers["Depth"].ToString();
            if (string.IsNullOrWhiteSpace(depthValue))
                return 1;
            if (depthValue.Equals("0", StringComparison.Ordinal))
                return 0;
            if (depthValue.Equals("1", StringComparison.Ordinal))
                return 1;
            // Matched in any letter case. Example: "Infinity" returns MaxSupportedDepth, which is
            // 255.
            if (depthValue.Equals("infinity", StringComparison.OrdinalIgnoreCase))
                return MaxSupportedDepth;

            // Keep safe fallback for malformed headers.
            return 1;
        }

        /// <summary>
        /// Turns the Destination header into the relative target path. Example: moving "docs/a.txt"
        /// to "archive", when "archive" is an existing folder, yields "archive" combined with
        /// "a.txt". A destination of "archive/b.txt" is kept as given.
        /// </summary>
        private string ResolveDestinationPath(string sourcePath, string destinationPath)
        {
            // The destination goes through the same normalizer as route paths, so comparisons with
            // the source path are like for like.
            string normalizedDestination = NormalizePath(destinationPath);
            WebDavFoundItem sourceItem = _webDavService.GetLastElement(sourcePath, CurrentUser);
            // If the source can't be resolved or has no name, there is nothing to append, so the
            // destination is used as is.
            if (sourceItem == null || string.IsNullOrWhiteSpace(sourceItem.Name))
                return normalizedDestination;

            // An empty destination after normalization is the root; the item keeps its own name
            // there.
            if (string.IsNullOrWhiteSpace(normalizedDestination))
                return sourceItem.Name!;

            WebDavFoundItem destinationItem = _webDavService.GetLastElement(normalizedDestination, CurrentUser);
            // Only a found folder (no Document, but a Directory) gets the source name appended. A
            // found document is treated as the full target path.
            if (destinationItem.Found && destinationItem.Document == null && destinationItem.Directory != null)
                return WebDavServiceUtils.CombineRelativePath(normalizedDestination, sourceItem.Name!);

            // Otherwise the destination is taken as the complete new path, including the new name.
            return normalizedDestination;
        }

        /// <summary>
        /// Accepts "Infinite" in any case, returned in canonical case, or any value starting with
        /// "Second-", returned unchanged with the number left unchecked.
        /// </summary>
        private static string NormalizeTimeout(string timeout)
        {
            if (string.IsNullOrWhiteSpace(timeout))
                return DefaultLockTimeout;

            if (timeout.Equals("Infinite", StringComparison.OrdinalIgnoreCase))
                return "Infinite";

            if (timeout.StartsWith("Second-", StringComparison.OrdinalIgnoreCase))
                return timeout;

            // Lists and other forms fall back to the default timeout.
            return DefaultLockTimeout;
        }

        /// <summary>
        /// Accepts exactly "0" or "1", and "infinity" in any case, which is returned in lowercase.
        /// </summary>
        private static string NormalizeLockDepth(string depth, bool isCollection)
        {
            // A missing header defaults by resource kind: "infinity" for a collection, "0" for a
            // document.
            if (string.IsNullOrWhiteSpace(depth))
                return isCollection ? "infinity" : "0";

            if (depth.Equals("0", StringComparison.Ordinal))
                return "0";
            if (depth.Equals("1", StringComparison.Ordinal))
                return "1";
            if (depth.Equals("infinity", StringComparison.OrdinalIgnoreCase))
                return "infinity";

            // Unrecognized values, such as "2", get the same default as a missing header.
            return isCollection ? "infinity" : "0";
        }

        /// <summary>
        /// Decides whether a service result counts as success for the delete step of MOVE. Example:
        /// a WebDavResult with 201 gives true and one with 412 gives false. A non-null result with
        /// no status code, such as a plain file result, counts as success; null counts as failure.
        /// </summary>
        private static bool IsSuccessfulStatus(IActionResult result)
        {
            return result switch
            {
                WebDavResult webDav when webDav.StatusCode.HasValue => (int)webDav.StatusCode.Value >= 200
                                                                       && (int)webDav.StatusCode.Value < 300,
                ObjectResult { StatusCode: not null } objectResult => objectResult.StatusCode.Value >= 200 &&
                                                                      objectResult.StatusCode.Value < 300,
                StatusCodeResult statusCodeResult => statusCodeResult.StatusCode >= 200 && statusCodeResult.StatusCode < 300,
                _ => result != null
            };
        }

        /// <summary>
        /// One normalizer for route and header paths keeps equality checks between source and
        /// destination consistent.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return WebDavServiceUtils.NormalizeRelativePath(path);
        }

        /// <summary>
        /// Метод определяет что переименуется директория, переименование такого рода не поддерживается
        /// </summary>
        private bool IsUnsupportedDirectoryCopyRename(string sourcePath, string destinationPath)
        {
            // Tells COPY when a folder copy would also change the folder's name.
            WebDavFoundItem sourceItem = _webDavService.GetLastElement(sourcePath, CurrentUser);
            // Documents are never blocked by this rule.
            if (sourceItem?.Document != null)
                return false;

            // Only the last segments are compared, so the folder's parent may change freely.
            string sourceName = WebDavServiceUtils.GetLastPathSegment(sourcePath);
            string destinationName = WebDavServiceUtils.GetLastPathSegment(destinationPath);
            // If either name is empty, as for the root, the copy is allowed.
            if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(destinationName))
                return false;

            // The comparison is case-sensitive. Example: "Reports" to "reports" counts as a rename
            // and gives 409, even though the same-path check in Copy ignores case.
            return !string.Equals(sourceName, destinationName, StringComparison.Ordinal);
        }
    }
}
