/*
 * Exposes SSO (SAML) configuration endpoints to save settings, read them and upload a certificate.
 * Each action must pass both the settings.sso.management permission attribute and a runtime
 * super-administrator check. Every action reads CurrentUser once and rejects non-super-admins with
 * an ApiException before touching the service. It then passes ISsoSettingsService an operation
 * context built from that user's Id and CustomerId. Upload takes a bound form file, or parses the
 * multipart stream itself when binding yields none, and both paths make the same service call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.HostBase.Entities;
using System.IO;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// SSO settings controller.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public sealed class SsoSettingsController : BaseController
    {
        /// <summary>
        /// Injected service that does all SSO persistence and certificate handling; the controller
        /// only authorizes callers and builds contexts.
        /// </summary>
        private readonly ISsoSettingsService _service;

        /// <summary>
        /// ctor.
        /// </summary>
        public SsoSettingsController(ISsoSettingsService service)
        {
            _service = service;
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="request">RequestForm</param>
        /// <returns>bool</returns>
        [HttpPost]
        [Route("")]
        [RequiresPermission(new[] { "settings.sso.management" })]
        public bool Save([FromBody] SamlConfiguration request)
        {
            var currentUser = CurrentUser;

            // The permission attribute alone is not enough: a user holding settings.sso.management
            // who is not a super administrator still gets this exception, and every action repeats
            // the check.
            if (!currentUser.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptableStatusCode, "Only super administrator can call");
            }

            _service.Save(request, BuildOperationContext(currentUser));
            // Returns true whenever the service call does not throw; failures surface as
            // exceptions, never as false.
            return true;
        }

        /// <summary>
        /// Get settings
        /// </summary>
        [HttpGet]
        [Route("")]
        [RequiresPermission(new[] { "settings.sso.management" })]
        public IActionResult Get()
        {
            var currentUser = CurrentUser;
            if (!currentUser.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptableStatusCode, "Only super administrator can call");
            }

            return Ok(_service.Get(BuildOperationContext(currentUser)));
        }

        /// <summary>
        /// Upload certificate
        /// </summary>
        [HttpPost]
        [Route("Upload")]
        [RequiresPermission(new[] { "settings.sso.management" })]
        public IActionResult Upload([FromForm] FileUploadRequest request)
        {
            var currentUser = CurrentUser;
            if (!currentUser.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptableStatusCode, "Only super administrator can call");
            }

            var file = request?.File;
            var password = request?.Password;
            var context = BuildOperationContext(currentUser);

            if (file == null)
            {
                // No file came through form binding, so the raw Request is parsed directly; the
                // password still comes from the bound request and may be null.
                var parsedRequest = MultipartRequestHelper.Multipart(Request, ModelState);

                if (parsedRequest?.Stream == null)
                {
                    return BadRequest("bad stream format");
                }

                // The using block disposes the parsed stream after the upload, also when
                // UploadCertificate throws.
                using (parsedRequest.Stream)
                {
                    var fileName = parsedRequest.File?.Name;
                    _service.UploadCertificate(parsedRequest.Stream, password, fileName, context);
                }

                return Ok();
            }

            using (var stream = file.OpenReadStream())
            {
                _service.UploadCertificate(stream, password, file.FileName, context);
            }

            return Ok();
        }

        private static SsoSettingsOperationContext BuildOperationContext(Storage.Server.Contracts.Models.User currentUser)
        {
            // Null-conditional access means a missing user yields a context with null Id and
            // CustomerId instead of throwing here.
            return new SsoSettingsOperationContext(currentUser?.Id, currentUser?.CustomerId);
        }
    }
}
