/*
 * Accepts Telegram Bot API updates without authentication and links a chat to a code sent as
 * /start {chatCode}, ignoring every other message. It answers Ok on every path, including ignored
 * updates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Notifications;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Receives webhook updates from Telegram Bot API
    /// </summary>
    [AllowAnonymous]
    [Route("api/v1/telegram/webhook")]
    public class TelegramWebhookController : BaseController
    {
        private readonly ITelegramNotificationService _telegramService;

        public TelegramWebhookController(ITelegramNotificationService telegramService)
        {
            _telegramService = telegramService;
        }

        /// <summary>
        /// Handles incoming Telegram webhook updates.
        /// Processes /start {chatCode} commands to link user accounts.
        /// </summary>
        [HttpPost]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Update([FromBody] Update update)
        {
            var text = update?.Message?.Text;
            if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("/start"))
                return Ok();

            // "/start" is six characters, so index 6 is skipped as the separator and the rest is
            // trimmed: "/start ab12 " gives "ab12", while a bare "/start" gives an empty code and
            // is ignored.
            var chatCode = text.Length > 6 ? text[7..].Trim() : string.Empty;
            if (string.IsNullOrEmpty(chatCode))
                return Ok();

            var chatId = update.Message.Chat.Id;
            _telegramService.RegisterChat(chatId, chatCode);

            return Ok();
        }
    }
}
