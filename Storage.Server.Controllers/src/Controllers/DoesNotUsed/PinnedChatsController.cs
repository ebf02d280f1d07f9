/*
 * Lets the signed-in user pin, list and unpin chats through IPinnedChatsService under
 * api/v2/PinnedChats, always acting on CurrentUser.Id rather than on any user id from the request.
 * PinChat and UnpinChat take the same request type and both reject a blank Member.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using System;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class PinnedChatsController : BaseControllerV2Disabled
    {
        private readonly IPinnedChatsService _pinnedChatsService;

        public PinnedChatsController(IPinnedChatsService pinnedChatsService)
        {
            _pinnedChatsService = pinnedChatsService;
        }

        [Route("PinChat")]
        [HttpPost]
        public IActionResult PinChat([FromBody]PinChatRequest request)
        {
            // A null, empty or whitespace-only Member gets a 400 with Empty member before the
            // service is called.
            if (string.IsNullOrWhiteSpace(request.Member))
            {
                return BadRequest("Empty member");
            }
            var userId = CurrentUser.Id;
            _pinnedChatsService.PinChat(userId, request.Member);
            return Ok();
        }
        
        [Route("GetPinnedChats")]
        [HttpGet]
        public GetPinnedChatsResponse GetPinnedChats()
        {
            var userId = CurrentUser.Id;
            // The service response is returned as is, without an IActionResult wrapper.
            return _pinnedChatsService.GetPinnedChats(userId);
        }

        [Route("UnpinChat")]
        [HttpPost]
        public IActionResult UnpinChat([FromBody]PinChatRequest request)
        {
            // Same blank-member guard as in PinChat, applied before anything is unpinned.
            if (string.IsNullOrWhiteSpace(request.Member))
            {
                return BadRequest("Empty member");
            }
            var userId = CurrentUser.Id;
            _pinnedChatsService.UnpinChat(userId, request.Member);
            return Ok();
        }
    }
}
