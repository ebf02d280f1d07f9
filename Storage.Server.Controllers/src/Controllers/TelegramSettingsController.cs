/*
 * Lets a super admin, or an admin of the customer, read and change that customer's Telegram
 * notification settings, with both actions gated by CanManage. Get returns the settings with the
 * bot token masked, and Update accepts that masked form back by restoring the stored token before
 * saving. After saving, Update registers a webhook only when Telegram is enabled and a token is
 * present. The webhook URL it builds points at the per-customer route that
 * TelegramWebhookController serves.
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
    [Authorize]
    [Route("api/v1/telegramsettings/{customerId}")]
    public class TelegramSettingsController : BaseController
    {
        private const string MaskedTokenPrefix = "***";
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ITelegramNotificationService _telegramService;
        private readonly ICustomersService _customersService;

        public TelegramSettingsController(ICustomerSettingsService customerSettingsService,
                                          ITelegramNotificationService telegramService,
                                          ICustomersService customersService)
        {
            _customerSettingsService = customerSettingsService;
            _telegramService = telegramService;
            _customersService = customersService;
        }

        [HttpGet]
        public IActionResult Get(int customerId)
        {
            if (!CanManage(customerId))
            {
                return StatusCode(403);
            }

            // A customer with no saved settings gets a default TelegramSettings, and masking is
            // applied to the Clone result rather than to the object returned by Get.
            var model = (_customerSettingsService.Get(customerId)?.Telegram ?? new TelegramSettings()).Clone();
            model.BotToken = MaskToken(model.BotToken);
            return Ok(model);
        }

        [HttpPut]
        public async Task<IActionResult> Update(int customerId, [FromBody] TelegramSettings model)
        {
            if (!CanManage(customerId))
            {
                return StatusCode(403);
            }

            if (model == null)
            {
                return BadRequest();
            }
            // An empty WebhookBaseUrl is allowed and means "use the current request's host" below.
            if (!string.IsNullOrEmpty(model.WebhookBaseUrl) && !IsHttpUrl(model.WebhookBaseUrl))
            {
                return BadRequest("WebhookBaseUrl must be an absolute http(s) URL");
            }

            var settings = _customerSettingsService.Get(customerId) ?? new CustomerSettingDataModel();
            // A form sent back unchanged carries the masked value, such as "***abcd", so the
            // stored token is kept instead. Any token starting with "***" counts as masked, and it
            // becomes null when nothing is stored yet.
            if (model.BotToken != null && model.BotToken.StartsWith(MaskedTokenPrefix, System.StringComparison.Ordinal))
            {
                model.BotToken = settings.Telegram?.BotToken;
            }
            // The whole Telegram section is replaced and saved even when it is disabled.
            settings.Telegram = model;
            _customerSettingsService.Save(customerId, settings);

            if (!model.IsEnabled || string.IsNullOrEmpty(model.BotToken))
            {
                return Ok();
            }

            var baseUrl = string.IsNullOrEmpty(model.WebhookBaseUrl)
                ? $"{Request.Scheme}://{Request.Host}"
                : model.WebhookBaseUrl;
            var webhookUrl = $"{baseUrl.TrimEnd('/')}/api/v1/telegram/webhook/{customerId}";
            await _telegramService.EnsureWebhookAsync(customerId, webhookUrl).ConfigureAwait(false);
            return Ok();
        }

        private bool CanManage(int customerId)
        {
            var user = CurrentUser;
            // No current user means no access, which the callers turn into a 403.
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
            // Tokens of eight characters or fewer show only "***" with no tail. Longer ones keep
            // their last four characters, so "123456789" becomes "***6789".
            if (token.Length <= 8)
            {
                return MaskedTokenPrefix;
            }
            return MaskedTokenPrefix + token.Substring(token.Length - 4);
        }

        private static bool IsHttpUrl(string value)
        {
            // Relative URLs and other schemes such as ftp fail this check.
            return System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
                && (uri.Scheme == System.Uri.UriSchemeHttps || uri.Scheme == System.Uri.UriSchemeHttp);
        }
    }
}
