/*
 * Links users of each organisation to Telegram chats and sends them bot messages. CreateStartCode
 * issues a random one-time code kept only in this instance's memory, and RegisterChat or
 * RegisterChatForUser consume it through TryTakeCode before SaveChat stores the link. SendMessage
 * and SendNotification find the user's enabled link and send through a bot client cached per
 * token. EnsureWebhookAsync registers the webhook with a secret derived from the token and
 * organisation, which IsValidWebhookSecret recomputes to check incoming updates.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Telegram.Bot;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// Telegram bot of each organisation (TelegramSettings of its customer settings): links users to
/// chats by a start code and sends them messages. The Bot API address is read from
/// "Telegram:BaseUrl" (empty: Telegram's own).
/// </summary>
public sealed class TelegramNotificationService : ITelegramNotificationService
{
    /// <summary> How long a start code waits for its confirmation. </summary>
    private static readonly TimeSpan StartCodeLifetime = TimeSpan.FromMinutes(15);

    /// <summary> Message settings key prefix of the text templates (TelegramTemplate JSON) by notification key. </summary>
    private const string TemplateKeyPrefix = "Telegram.";

    /// <summary>
    /// Keyed by the trimmed code with ordinal comparison. An entry leaves when it is used, when a
    /// lookup finds it expired, or when a later CreateStartCode sweeps expired entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCode> _pendingCodes = new(StringComparer.Ordinal);
    /// <summary>
    /// One client per bot token, so organisations with the same token share a client. Entries are
    /// only ever added.
    /// </summary>
    private readonly ConcurrentDictionary<string, TelegramBotClient> _clients = new(StringComparer.Ordinal);
    private readonly IUserTelegramRepository _userTelegramRepository;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly string _baseUrl;
    private readonly ILogger _logger;

    public TelegramNotificationService(IUserTelegramRepository userTelegramRepository,
        ICustomerSettingsService customerSettingsService,
        IMessageSettingsService messageSettingsService,
        IConfiguration configuration,
        ILoggerFactory loggerFactory)
    {
        _userTelegramRepository = userTelegramRepository;
        _customerSettingsService = customerSettingsService;
        _messageSettingsService = messageSettingsService;
        // A null configuration leaves _baseUrl null, so GetClient uses the library's default
        // address.
        _baseUrl = configuration?["Telegram:BaseUrl"];
        _logger = loggerFactory.CreateLogger<TelegramNotificationService>();
    }

    public string CreateStartCode(long userId)
    {
        RemoveExpiredCodes();

        // 16 random bytes give 32 lowercase hex characters. Earlier codes for the same user stay
        // valid until they are used or expire.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _pendingCodes[code] = new PendingCode(userId, DateTime.UtcNow.Add(StartCodeLifetime));
        return code;
    }

    public void RegisterChat(long chatId, string code)
    {
        // Passing null accepts a code of any user, and the user to link is taken from the code
        // itself.
        if (!TryTakeCode(code, null, out var userId))
        {
            throw new InvalidOperationException("Unknown or expired Telegram start code");
        }

        SaveChat(userId, chatId);
    }

    public bool RegisterChatForUser(long userId, long chatId, string code)
    {
        // The code must belong to userId. On a mismatch the code stays pending, so its owner can
        // still use it.
        if (!TryTakeCode(code, userId, out _))
        {
            return false;
        }

        SaveChat(userId, chatId);
        return true;
    }

    public void DisableChat(long userId)
    {
        _userTelegramRepository.SetEnabled(userId, false);
    }

    public bool IsEnabled(int customerId)
    {
        var settings = GetSettings(customerId);
        // Both the flag and a bot token are required. Missing settings give false.
        return settings is { IsEnabled: true } && !string.IsNullOrEmpty(settings.BotToken);
    }

    public async Task SendMessage(int customerId, long userId, string text, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled(customerId) || string.IsNullOrEmpty(text))
        {
            return;
        }

        // If the user has several enabled links, only the first one found gets the message.
        var chat = _userTelegramRepository.GetAll().FirstOrDefault(x => x.UserId == userId && x.IsEnabled);
        if (chat == null)
        {
            return;
        }

        // IsEnabled has already shown that the settings and token exist, which is why the
        // null-forgiving operator is used here.
        var client = GetClient(GetSettings(customerId)!.BotToken);
        await client.SendMessage(chat.ChatId, text, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public Task SendNotification(int customerId, long userId, EventNotification notification, string lang = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // If the formatted text is empty, SendMessage returns without sending anything.
        return SendMessage(customerId, userId, FormatNotification(notification, lang), cancellationToken);
    }

    public async Task EnsureWebhookAsync(int customerId, string webhookUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(webhookUrl);
        var settings = GetSettings(customerId);
        if (settings == null || string.IsNullOrEmpty(settings.BotToken))
        {
            return;
        }

        var client = GetClient(settings.BotToken);
        var info = await client.GetWebhookInfo(cancellationToken).ConfigureAwait(false);
        // Registered again only when the address differs, so repeating the call changes nothing.
        if (string.Equals(info?.Url, webhookUrl, StringComparison.Ordinal))
        {
            return;
        }

        // The secret token is sent to Telegram so that each update carries it back for
        // IsValidWebhookSecret.
        await client.SetWebhook(webhookUrl, secretToken: GetWebhookSecret(customerId, settings.BotToken), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public bool IsValidWebhookSecret(int customerId, string secretToken)
    {
        var settings = GetSettings(customerId);
        if (settings == null || string.IsNullOrEmpty(settings.BotToken) || string.IsNullOrEmpty(secretToken))
        {
            return false;
        }

        // The check runs in time that does not depend on where the bytes differ. Inputs of
        // different lengths give false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(GetWebhookSecret(customerId, settings.BotToken)),
            Encoding.ASCII.GetBytes(secretToken));
    }

    /// <summary>
    /// The secret Telegram sends back with each update: derived from the bot token and the
    /// organisation, so it is never stored and changes with the token.
    /// </summary>
    private static string GetWebhookSecret(int customerId, string botToken)
    {
        // The HMAC key is the token's bytes and the message is the organisation id in invariant
        // digits, so 42 becomes "42". The result is 64 uppercase hex characters.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(botToken));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(customerId.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }

    private string FormatNotification(EventNotification notification, string lang)
    {
        var parameters = notification.Params ?? [];
        // Without a key no template is looked up. A null lang uses the lookup overload that takes
        // no language.
        var templateJson = string.IsNullOrEmpty(notification.Key)
            ? null
            : lang == null
                ? _messageSettingsService.GetByKey(TemplateKeyPrefix + notification.Key)
                : _messageSettingsService.GetByKey(TemplateKeyPrefix + notification.Key, lang);

        TelegramTemplate template = null;
        if (!string.IsNullOrEmpty(templateJson))
        {
            try
            {
                // JSON text "null" deserializes to null and, like invalid JSON, falls through to
                // the plain listing.
                template = JsonConvert.DeserializeObject<TelegramTemplate>(templateJson);
            }
            catch (JsonException e)
            {
                _logger.LogWarning(e, "Telegram template {Key} is not valid JSON", notification.Key);
            }
        }

        if (template == null)
        {
            // Without a template the parameters are listed as they are.
            return string.Join(Environment.NewLine, parameters.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Value));
        }

        // Title and Description are joined by a line break, and whichever is empty is skipped.
        var text = string.Join(Environment.NewLine, new[] { template.Title, template.Description }.Where(x => !string.IsNullOrEmpty(x)));
        foreach (var (key, value) in parameters)
        {
            // Each "{key}" is replaced with ordinal matching, and a null value becomes empty text.
            // With the text "Box {id} ready" and id=7 the result is "Box 7 ready". Placeholders
            // that have no parameter stay as they are.
            text = text.Replace("{" + key + "}", value ?? string.Empty, StringComparison.Ordinal);
        }

        return text;
    }

    private void SaveChat(long userId, long chatId)
    {
        _userTelegramRepository.Save(new UserTelegram
        {
            UserId = userId,
            ChatId = chatId,
            LinkedAt = DateTime.UtcNow,
            IsEnabled = true
        });
    }

    private bool TryTakeCode(string code, long? userId, out long codeUserId)
    {
        codeUserId = 0;
        // The code is trimmed, so whitespace around a pasted code is ignored. The same trimmed
        // form is used for every removal.
        if (string.IsNullOrWhiteSpace(code) || !_pendingCodes.TryGetValue(code.Trim(), out var pending))
        {
            return false;
        }

        // An expired code is dropped as soon as it is found.
        if (pending.ExpiresAt < DateTime.UtcNow)
        {
            _pendingCodes.TryRemove(code.Trim(), out _);
            return false;
        }

        // When the owner does not match, the method returns before the removal below, so the code
        // survives.
        if (userId.HasValue && pending.UserId != userId.Value)
        {
            return false;
        }

        // The code is removed only after every check passes, which makes a successful registration
        // single-use.
        _pendingCodes.TryRemove(code.Trim(), out _);
        codeUserId = pending.UserId;
        return true;
    }

    private void RemoveExpiredCodes()
    {
        var now = DateTime.UtcNow;
        // A snapshot is taken with ToList before entries are removed.
        foreach (var item in _pendingCodes.Where(x => x.Value.ExpiresAt < now).ToList())
        {
            _pendingCodes.TryRemove(item.Key, out _);
        }
    }

    /// <summary>
    /// Returns null when the customer has no settings or no Telegram section.
    /// </summary>
    private TelegramSettings GetSettings(int customerId) => _customerSettingsService.Get(customerId)?.Telegram;

    private TelegramBotClient GetClient(string botToken)
    {
        // Under contention the factory may run more than once, but only one client is kept for the
        // token.
        return _clients.GetOrAdd(botToken, token => new TelegramBotClient(string.IsNullOrEmpty(_baseUrl)
            ? new TelegramBotClientOptions(token)
            : new TelegramBotClientOptions(token, _baseUrl)));
    }

    /// <summary>
    /// ExpiresAt is in UTC, matching the DateTime.UtcNow comparisons.
    /// </summary>
    private sealed record PendingCode(long UserId, DateTime ExpiresAt);
}
