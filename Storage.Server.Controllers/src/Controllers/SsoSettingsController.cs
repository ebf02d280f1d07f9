/*
 * Lets a super administrator read and save the SAML single sign-on configuration and upload a
 * certificate for it, all through ISsoSettingsService. Each action needs the
 * settings.sso.management permission from the attribute and also passes a super-admin check in
 * code, which throws ApiException with NotAcceptable when it fails. Every service call gets an
 * operation context built from the caller's Id and CustomerId.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public sealed class SsoSettingsController : BaseController
    {
        private readonly ISsoSettingsService _service;

        public SsoSettingsController(ISsoSettingsService service)
        {
            _service = service;
        }

        [HttpPost]
        [Route("")]
        [RequiresPermission("settings.sso.management")]
        public bool Save([FromBody] HostBase.Entities.SamlConfiguration request)
        {
            var user = CurrentUser;
            if (!user.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Only super administrator can call");
            }

            _service.Save(request, BuildOperationContext(user));

            return true;
        }

        [HttpGet]
        [Route("")]
        [RequiresPermission("settings.sso.management")]
        public IActionResult Get()
        {
            var user = CurrentUser;
            if (!user.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Only super administrator can call");
            }

            var settings = _service.Get(BuildOperationContext(user));
            return Ok(settings);
        }

        [HttpPost]
        [Route("Upload")]
        [RequiresPermission("settings.sso.management")]
        public IActionResult Upload([FromForm] FileUploadRequest request)
        {
            var currentUser = CurrentUser;
            if (!currentUser.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Only super administrator can call");
            }

            // The form fields are read with null-conditionals, so a missing request leaves both
            // file and password null instead of throwing.
            var file = request?.File;
            var password = request?.Password;
            var operationContext = BuildOperationContext(currentUser);

            // When model binding produced no file, the raw multipart body is parsed instead; the
            // password still comes from the bound request, so on this path it may be null.
            if (file == null)
            {
                var multipart = Request.Multipart(ModelState);
                if (multipart?.Stream == null)
                {
                    return BadRequest("bad stream format");
                }

                // The using block disposes the multipart stream once UploadCertificate returns, so
                // the service must finish reading it within the call.
                using (multipart.Stream)
                {
                    var fileName = multipart.File?.Name;
                    _service.UploadCertificate(multipart.Stream, password, fileName, operationContext);
                }

                return Ok();
            }

            // On the bound IFormFile path, the action opens its own read stream and disposes it
            // the same way.
            using (var stream = file.OpenReadStream())
            {
                _service.UploadCertificate(stream, password, file.FileName, operationContext);
            }

            return Ok();
        }

        /// <summary>
        /// A null user yields a context with null Id and CustomerId rather than an exception.
        /// </summary>
        private static SsoSettingsOperationContext BuildOperationContext(Contracts.Models.User currentUser)
        {
            return new SsoSettingsOperationContext(currentUser?.Id, currentUser?.CustomerId);
        }
    }
}
