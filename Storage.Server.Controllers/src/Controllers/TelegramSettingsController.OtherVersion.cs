/*
 * Serves per-customer Telegram settings over an authorized HTTP route, with reads and updates
 * allowed only to super admins or admins of that customer. Get returns the stored settings, or
 * defaults, with the bot token masked. Update takes a full settings object and, if the client
 * sends back a masked token, restores the stored one. It then saves the settings and, when they
 * are enabled with a token, registers a webhook URL through the notification service. The shared
 * mask prefix is what lets Update recognise a token that came from Get.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Customers;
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
        /// <summary>
        /// Used both to build masked tokens in MaskToken and to detect them in Update, so the two
        /// must stay in step.
        /// </summary>
        private const string MaskedTokenPrefix = "***";
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ITelegramNotificationService _telegramService;
        private readonly ICustomersService _customersService;

        public TelegramSettingsController(
            ICustomerSettingsService customerSettingsService,
            ITelegramNotificationService telegramService,
            ICustomersService customersService)
        {
            _customerSettingsService = customerSettingsService;
            _telegramService = telegramService;
            _customersService = customersService;
        }

        /// <summary>
        /// Get Telegram settings for a customer
        /// </summary>
        [HttpGet]
        public IActionResult Get(int customerId)
        {
            if (!CanManage(customerId))
            {
                return StatusCode(403);
            }

            var setting = _customerSettingsService.Get(customerId);
            // A missing setting or Telegram section falls back to new default settings, and the
            // mask is written to the result of Clone rather than to the object the service
            // returned.
            var telegramSettings = (setting?.Telegram ?? new TelegramSettings()).Clone();
            telegramSettings.BotToken = MaskToken(telegramSettings.BotToken);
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
            if (!CanManage(customerId))
            {
                return StatusCode(403);
            }

            // With no saved settings a new model is created, so a masked token submitted here
            // resolves to null.
            var setting = _customerSettingsService.Get(customerId) ?? new CustomerSettingDataModel();
            // A token starting with the mask prefix is the value Get returned, so the stored token is kept.
            if (model.BotToken != null && model.BotToken.StartsWith(MaskedTokenPrefix, System.StringComparison.Ordinal))
            {
                model.BotToken = setting.Telegram?.BotToken;
            }
            setting.Telegram = model;
            // Saving happens before the webhook call, so the settings are stored even if that call
            // throws.
            _customerSettingsService.Save(customerId, setting);

            if (model.IsEnabled && !string.IsNullOrEmpty(model.BotToken))
            {
                var baseUrl = string.IsNullOrEmpty(model.WebhookBaseUrl)
                    ? $"{Request.Scheme}://{Request.Host}"
                    : model.WebhookBaseUrl.TrimEnd('/');

                var webhookUrl = $"{baseUrl}/api/v1/telegram/webhook";
                await _telegramService.EnsureWebhookAsync(customerId, webhookUrl).ConfigureAwait(false);
            }

            return Ok();
        }

        private bool CanManage(int customerId)
        {
            var user = CurrentUser;
            // With no current user this returns false, which both actions turn into a 403
            // response.
            if (user == null)
            {
                return false;
            }
            return user.IsSuperAdmin() || _customersService.IsAdmin(user, customerId);
        }

        private static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }
            // Tokens of eight characters or fewer show no tail; longer ones keep the last four.
            if (token.Length <= 8)
            {
                return MaskedTokenPrefix;
            }
            // A ten-character token "abcdefghij" becomes "***ghij".
            return MaskedTokenPrefix + token.Substring(token.Length - 4);
        }
    }
}
