/*
 * Receives Telegram updates addressed to a single customer and links chats via "/start <token>"
 * messages. A request whose secret header the notification service rejects gets 401. Every other
 * message, including non-start text, an empty token or a RegisterChat failure, is acknowledged
 * with 200 OK. Posts without a customer id are only logged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Notifications;
using Telegram.Bot.Types;
using Storage.Server.Controllers.Common;

namespace Storage.Server.Controllers.Controllers
{
    [AllowAnonymous]
    [Route("api/v1/telegram/webhook")]
    public class TelegramWebhookController : BaseController
    {
        private const string SecretHeader = "X-Telegram-Bot-Api-Secret-Token";
        private readonly ITelegramNotificationService _telegramService;
        private readonly ILogger _logger;

        public TelegramWebhookController(ITelegramNotificationService telegramService, ILoggerFactory loggerFactory)
        {
            _telegramService = telegramService;
            _logger = loggerFactory.CreateLogger<TelegramWebhookController>();
        }

        [HttpPost("{customerId:int}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Update(int customerId, [FromBody] Update update)
        {
            if (!_telegramService.IsValidWebhookSecret(customerId, Request.Headers[SecretHeader].ToString()))
            {
                return Unauthorized();
            }

            // A null update or message, or a message with no text, is acknowledged and ignored.
            var text = update?.Message?.Text;
            if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("/start", System.StringComparison.Ordinal))
            {
                return Ok();
            }

            // Takes everything after the six characters of "/start", so "/start abc" gives "abc".
            // A bare "/start" gives an empty token and is ignored. "/startabc" also gives "abc".
            var linkToken = text.Length > 6 ? text.Substring(6).Trim() : string.Empty;
            if (string.IsNullOrEmpty(linkToken))
            {
                return Ok();
            }

            try
            {
                _telegramService.RegisterChat(update.Message.Chat.Id, linkToken);
            }
            catch (System.InvalidOperationException)
            {
                return Ok();
            }
            return Ok();
        }

        [HttpPost]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult LegacyUpdate()
        {
            // The message tells an operator to re-save the organization's Telegram settings, which
            // registers the per-customer URL.
            _logger.LogWarning("Telegram webhook без организации отклонён: пересохраните настройки Telegram организации");
            return Ok();
        }
    }
}
