/*
 * Signed-in endpoints for the bell notification list, read marks, a bulk read date and per-user
 * notification settings. Each action is a thin pass-through to the notification service together
 * with the caller's identity, and no state is kept in the controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// The class-level Authorize applies to every action, so none of these endpoints accept
    /// anonymous calls.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class NotificationsController : BaseController
    {
        private readonly IBellNotificationsService _notificationService;

        public NotificationsController(IBellNotificationsService notificationService)
        {
            _notificationService = notificationService;
        }

        /// <summary>
        /// Получает уведомления пользователя из таблицы notify.notification. Сообщения помечаются как стоящие в очереди на удаление
        /// (устанавливается CheckDate == date.Now) - TV воспринимает все сообщения с установленным CheckDate как удаленные.
        /// Авторизация по токену "UI authToken"
        /// </summary>
        [HttpPost]
        public IActionResult GetList([FromBody] GetNotificationsPagedRequest request)
        {
            // With no Route attribute, this action answers POST on the bare api/v1/Notifications
            // path.
            return Ok(_notificationService.GetList(request, CurrentUser));
        }

        /// <summary>
        /// Ставит метку прочитанности для уведомления
        /// </summary>
        [HttpPost]
        [Route("mark")]
        public IActionResult MarkAsRead([FromBody] Common.NotificationMark request)
        {
            // Unlike the other actions, the caller is taken from CurrentIdentity.User, and the new
            // read state comes from the request.
            _notificationService.MarkAsRead(request.Id, CurrentIdentity.User, request.State);
            return Ok();
        }

        /// <summary>
        /// Ставит дату прочтения всех уведомелний стоящих в очереди на удаление (Кнопка "Прочитать все" в шторке издании)
        /// </summary>
        [HttpPost]
        [Route("setreaddate")]
        public IActionResult ReadDate([FromBody] SetReadDate request)
        {
            // Only the caller's id is passed, so the date applies to that user's own
            // notifications.
            _notificationService.SetReadDate(CurrentUser.Id, request.Date);
            return Ok();
        }

        /// <summary>
        ///     Возвращает данные для страницы настроек уведомлений. При отсутствии записей устанавливает значения
        ///     значения по умолчанию
        /// </summary>
        /// <param name="userId">Id of user</param>
        /// <returns></returns>
        [HttpGet]
        [Route("settings")]
        public IActionResult GetSettings([FromQuery] long userId)
        {
            // The requested userId and the caller both go to the service; the GET and the POST
            // below share the settings route and differ only by verb.
            return Ok(_notificationService.GetUserNotificationSettings(userId, CurrentUser));
        }

        /// <summary>
        ///     Обновляет и пишет настройки пользователя для страницы настроек уведомлений
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("settings")]
        public IActionResult SetSettings([FromBody] SaveUserNotificationSettingsRequest request)
        {
            // The whole settings request is saved for the caller, and Ok carries no body.
            _notificationService.SaveUserNotificationSettings(request, CurrentUser);
            return Ok();
        }
    }
}
