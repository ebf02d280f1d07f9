using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Settings;

/// <summary>
/// A user's switch for one kind of notification.
/// </summary>
public sealed class UserNotificationSettingItem
{
    /// <summary>
    /// Kind of notification the switch is for.
    /// </summary>
    public UserNotificationType Type { get; set; }

    /// <summary>
    /// Whether the user gets notifications of this kind.
    /// </summary>
    public bool IsEnabled { get; set; }
}
