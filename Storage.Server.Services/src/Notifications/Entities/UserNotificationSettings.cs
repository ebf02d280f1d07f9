using Storage.Server.Services.Settings;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// A user's notification settings: one switch per kind of notification.
/// </summary>
public sealed class UserNotificationSettings
{
    public long UserId { get; set; }

    public List<UserNotificationSettingItem> Items { get; set; } = [];
}
