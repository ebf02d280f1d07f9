using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// API для работы с уведомлениями Telegram пользователей
/// </summary>
[Authorize]
[Route("api/v1/telegramusers/{userId}")]
public class TelegramUsersController : BaseController
{
    /// <summary>
    /// All actions act only on the caller's own account, checked against the userId in the route.
    /// </summary>
    private readonly ITelegramNotificationService _telegramService;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="telegramService">Сервис уведомлений в Telegram</param>
    public TelegramUsersController(ITelegramNotificationService telegramService)
    {
        _telegramService = telegramService;
    }

    /// <summary>
    /// Создает код для привязки Telegram-чата к пользователю
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <returns>Код для привязки</returns>
    [HttpPost("code")]
    public IActionResult CreateCode(long userId)
    {
        // A mismatched user gets a bare 403 rather than an exception.
        if (!IsCurrentUser(userId))
        {
            return StatusCode(403);
        }

        var code = _telegramService.CreateStartCode(userId);
        return Ok(new { code });
    }

    /// <summary>
    /// Подтверждает связь Telegram-чата с пользователем по коду 'start'
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="request">Данные подтверждения (chatId и код)</param>
    /// <returns>Статус операции</returns>
    [HttpPost("confirm")]
    public IActionResult Confirm(long userId, [FromBody] TelegramConfirmRequest? request)
    {
        if (!IsCurrentUser(userId))
        {
            return StatusCode(403);
        }

        // A missing body or a blank code is rejected before the service is called, so the service
        // always gets a non-empty code.
        if (request == null || string.IsNullOrWhiteSpace(request.Code))
        {
            return BadRequest();
        }

        // A false result from the service, such as a code that does not match, becomes a 400 with
        // a message.
        if (!_telegramService.RegisterChatForUser(userId, request.ChatId, request.Code))
        {
            return BadRequest("Invalid start code");
        }

        return Ok();
    }

    /// <summary>
    /// Отключает уведомления Telegram для пользователя
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <returns>Статус операции</returns>
    [HttpPatch("disable")]
    public IActionResult Disable(long userId)
    {
        if (!IsCurrentUser(userId))
        {
            return StatusCode(403);
        }

        _telegramService.DisableChat(userId);
        return Ok();
    }

    /// <summary>
    /// Проверяет, что пользователь работает со своей учетной записью Telegram
    /// </summary>
    /// <param name="userId">Проверяемый ID пользователя</param>
    /// <returns>true, если пользователь соответствует текущему</returns>
    private bool IsCurrentUser(long userId)
    {
        // Fails when the caller has no user id, so a request without a resolved user never
        // matches.
        return UserId.HasValue && UserId.Value == userId;
    }
}
