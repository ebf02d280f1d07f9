using Storage.Server.Dal.Notifications;

namespace Storage.Server.Services.Messages;

/// <summary>
/// Asks for one notification to be sent to a user's linked Telegram chat
/// (handled by TelegramNotificationMessageHandler through ITelegramNotificationService.SendNotification).
/// </summary>
public sealed class SendTelegramNotificationMessage
{
    public int CustomerId { get; set; }

    public long UserId { get; set; }

    public EventNotification Notification { get; set; }

    /// <summary>Language of the text; null means the customer's default.</summary>
    public string Lang { get; set; }
}
