/*
 * Takes a share-by-email request from an authorized user, stamps it with CurrentUser and passes it
 * synchronously to IShareEmailService. It then returns the same request object with 200.
 */
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts.Emails;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Services.Emails;
using Microsoft.AspNetCore.Authorization;

namespace Storage.Server.Controllers.Controllers.Emails
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ShareEmailController : BaseController
    {
        private readonly IShareEmailService _sharedEmailService;

        public ShareEmailController(IShareEmailService sharedEmailService)
        {
            _sharedEmailService = sharedEmailService;
        }

        [Route("")]
        [HttpPost]
        public IActionResult Share([FromBody]ShareEmailRequest request)
        {
            // A missing body binds to null and is rejected with 400 before the user is attached.
            if (request == null)
                return BadRequest("Request can not be null");

            var user = CurrentUser;
            // User is assigned after binding, so any User value sent by the client is overwritten
            // before the service sees the request.
            request.User = user;

            _sharedEmailService.Share(request);

            return Ok(request);
        }
    }
}
