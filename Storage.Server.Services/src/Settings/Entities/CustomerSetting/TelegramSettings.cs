namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Telegram bot of an organisation: whether it is on, its token and the public address its webhook
/// is registered under.
/// </summary>
public sealed class TelegramSettings
{
    public bool IsEnabled { get; set; }
    public string BotToken { get; set; }
    /// <summary>
    /// Base address for the webhook; empty means the server's own address.
    /// </summary>
    public string WebhookBaseUrl { get; set; }

    public TelegramSettings Clone() => (TelegramSettings)MemberwiseClone();
}
