/*
 * Reads and updates a customer's Telegram settings, which are stored as the Telegram section of
 * that customer's settings model. Update saves first. Then, only for an enabled bot that has a
 * token, it asks ITelegramNotificationService to point the bot's webhook at the route served by
 * TelegramWebhookController.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Controller for managing Telegram integration settings per customer
    /// </summary>
    [Authorize]
    [Route("api/v1/telegramsettings/{customerId}")]
    public class TelegramSettingsController : BaseController
    {
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ITelegramNotificationService _telegramService;

        public TelegramSettingsController(
            ICustomerSettingsService customerSettingsService,
            ITelegramNotificationService telegramService)
        {
            _customerSettingsService = customerSettingsService;
            _telegramService = telegramService;
        }

        /// <summary>
        /// Get Telegram settings for a customer
        /// </summary>
        [HttpGet]
        public IActionResult Get(int customerId)
        {
            var setting = _customerSettingsService.Get(customerId);
            // A customer with no settings, or with no Telegram section, gets a default
            // TelegramSettings object rather than null.
            var telegramSettings = setting?.Telegram ?? new TelegramSettings();
            return Ok(telegramSettings);
        }

        /// <summary>
        /// Update Telegram settings for a customer.
        /// If IsEnabled is true, sets the Telegram webhook with Telegram API.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> Update(int customerId,
            [FromBody] TelegramSettings model)
        {
            // The posted model replaces the whole Telegram section and is saved before the webhook
            // call, so the settings persist even if that call throws.
            var setting = _customerSettingsService.Get(customerId) ?? new CustomerSettingDataModel();
            setting.Telegram = model;
            _customerSettingsService.Save(customerId, setting);

            if (model.IsEnabled && !string.IsNullOrEmpty(model.BotToken))
            {
                // An empty WebhookBaseUrl falls back to the current request's scheme and host. A
                // configured one has trailing slashes trimmed, so a base ending in / still yields
                // a single slash before /api/v1/telegram/webhook.
                var baseUrl = string.IsNullOrEmpty(model.WebhookBaseUrl)
                    ? $"{Request.Scheme}://{Request.Host}"
                    : model.WebhookBaseUrl.TrimEnd('/');

                var webhookUrl = $"{baseUrl}/api/v1/telegram/webhook";
                await _telegramService.EnsureWebhookAsync(customerId, webhookUrl).ConfigureAwait(false);
            }

            return Ok();
        }
    }
}
