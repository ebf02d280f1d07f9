using System.Collections.Generic;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Settings of one device of a user: which notifications it gets as push messages and which with
/// sound.
/// </summary>
public sealed class DeviceSettingData
{
    /// <summary>
    /// Notification types sent to the device as push messages.
    /// </summary>
    public List<UserNotificationType> PushNotifications { get; set; }

    /// <summary>
    /// Notification types played with sound on the device.
    /// </summary>
    public List<UserNotificationType> SoundNotifications { get; set; }
}
