/*
 * Manages sharing of an entity identified by type and id. It covers reading the entity's access
 * state and shared links, removing a user's or role's grant, unsharing it, and sharing it. Both
 * read endpoints pass the response's SharedLinks to the short link service to fill aliases before
 * returning. Delete, unshare and share forward the current user to the shared service and return
 * 200 when that call returns normally.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/[controller]")]
    [Authorize]
    public class ShareController : BaseController
    {
        private readonly ISharedService _sharedService;
        private readonly IShortLinkService _shortLinkService;

        public ShareController(ISharedService sharedService, IShortLinkService shortLinkService)
        {
            _sharedService = sharedService;
            _shortLinkService = shortLinkService;
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(EntityTypes entityType, long entityId)
        {
            // A caller without rights gets 406 Not Acceptable, and no access data is built.
            if (!_sharedService.HasRights(entityType, entityId, CurrentUser))
            {
                return StatusCode(406);
            }

            var response = _sharedService.CheckAccessRightResponse(entityType, entityId, CurrentUser);
            // Aliases are added to the response's shared links before it is returned.
            _shortLinkService.PopulateAliases(response.SharedLinks);

            return Ok(response);
        }

        [HttpGet]
        [Route("Access")]
        public IActionResult GetAccess(EntityTypes entityType, long entityId)
        {
            var user = CurrentUser;
            // Unlike Get, no HasRights check runs first, and the service answers for the current
            // user directly.
            var response = _sharedService.GetAccess(entityType, entityId, user);
            _shortLinkService.PopulateAliases(response.SharedLinks);

            return Ok(response);
        }

        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(EntityTypes entityType, long entityId, long? userId = null, long? roleId = null)
        {
            // userId and roleId are both optional and are forwarded unchanged.
            _sharedService.Delete(CurrentUser, entityType, entityId, userId, roleId);
            return Ok();
        }

        [HttpPut]
        [Route("UnShare")]
        public IActionResult UnShare(EntityTypes entityType, long entityId)
        {
            _sharedService.UnShare(CurrentUser, entityType, entityId);
            return Ok();
        }

        [Route("")]
        [HttpPost]
        public IActionResult Share([FromBody]ShareEntityRequest request)
        {
            if (request == null)
                return BadRequest("Request can not be null");
            var user = CurrentUser;
            // User and ApiContext are set on the server side over any values in the body. The same
            // request object, now carrying them, is echoed back in the response.
            request.User = user;
            request.ApiContext = this.GetApiContext();
            _sharedService.ShareEntity(request);
            return this.Ok(request);
        }
    }
}
