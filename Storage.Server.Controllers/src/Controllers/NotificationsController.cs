/*
 * Exposes the signed-in user's bell notifications: paged listing, marking a notification as read,
 * recording a read date, and reading or saving notification settings. The class-level Authorize
 * makes every action require authentication. Each action delegates to IBellNotificationsService
 * and passes along the caller's identity in some form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class NotificationsController(IBellNotificationsService notificationService)
        : BaseController
    {
        private readonly IBellNotificationsService _notificationService = notificationService;

        [HttpPost]
        public IActionResult GetList([FromBody] GetNotificationsPagedRequest request)
        {
            return Ok(_notificationService.GetList(request, CurrentUser));
        }

        [HttpPost]
        [Route("mark")]
        public IActionResult MarkAsRead([FromBody] NotificationMark request)
        {
            // This is the only action that takes the user from CurrentIdentity.User rather than
            // CurrentUser.
            _notificationService.MarkAsRead(request.Id, CurrentIdentity.User, request.State);
            return Ok();
        }

        [HttpPost]
        [Route("setreaddate")]
        public IActionResult ReadDate([FromBody] SetReadDate request)
        {
            // Only the caller's id is passed, together with the date from the body.
            _notificationService.SetReadDate(CurrentUser.Id, request.Date);
            return Ok();
        }

        [HttpGet]
        [Route("settings")]
        public IActionResult GetSettings([FromQuery] long userId)
        {
            // The target userId comes from the query, separate from the caller, and CurrentUser is
            // passed alongside it.
            return Ok(_notificationService.GetUserNotificationSettings(userId, CurrentUser));
        }

        [HttpPost]
        [Route("settings")]
        public IActionResult SetSettings([FromBody] SaveUserNotificationSettingsRequest request)
        {
            _notificationService.SaveUserNotificationSettings(request, CurrentUser);
            return Ok();
        }
    }
}
