/*
 * Serves device settings through the local settings service and integration settings through the
 * common settings service. Device settings can be read without signing in. The read passes along
 * the request's Host header and whatever identity is present, while saving them is gated by a
 * permission resolved at run time. All other endpoints need settings.integrations.management.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/[controller]")]
    [Authorize]
    public class SettingsController : BaseController
    {
        private readonly ILocalSettingsService _localSettingsService;
        private readonly ICommonSettingsService _commonSettingsService;

        public SettingsController(
            ILocalSettingsService localSettingsService,
            ICommonSettingsService commonSettingsService)
        {
            _localSettingsService = localSettingsService;
            _commonSettingsService = commonSettingsService;
        }

        [AllowAnonymous]
        [HttpGet]
        public DeviceSettingsResponse Get()
        {
            // AllowAnonymous means this runs with or without a signed-in identity. The Host header
            // is handed to the service alongside that identity.
            var identity = CurrentIdentity;
            return _localSettingsService.GetCommonSettings(identity, Request.Headers.Host);
        }

        [HttpPost]
        [RequiresResolvedPermission(typeof(UserProfileLocalePermissionResolver))]
        public bool Save([FromBody] DeviceSettingsResponse response)
        {
            return _localSettingsService.Save(response, CurrentIdentity);
        }

        [HttpGet]
        [Route("common")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult GetCommonSettings()
        {
            // The null-conditional passes a null culture when no current user is resolved.
            return Ok(_commonSettingsService.GetSettings(this.CurrentUser?.Culture));
        }

        [HttpPost]
        [Route("common")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult SaveCommonSettings([FromBody] CommonSettingsDataContainer container)
        {
            this._commonSettingsService.Save(container);
            return this.Ok();
        }

        [HttpPost]
        [Route("common/team/secret")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult RegenerateTeamClientSecret()
        {
            // The value returned by the regeneration is sent back in the response body.
            return Ok(_commonSettingsService.RegenerateTeamClientSecret());
        }
        
        [HttpGet]
        [Route("setssl")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult SaveCommonSettings([FromQuery] bool value)
        {
            _localSettingsService.SaveCommonSettings(CurrentUser, value);
            return Ok();
            
        }
    }
}
