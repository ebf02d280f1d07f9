using System.Collections.Generic;
using Storage.Server.Dal.Users;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Settings of a user, stored as JSON: tabs, time zone, view flags, and for the current device its
/// notification settings.
/// </summary>
public sealed class UserSettingContainer
{
    /// <summary>
    /// Settings kind.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Organisation of the user.
    /// </summary>
    public long CustomerId { get; set; }

    /// <summary>
    /// The user.
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Tabs of the user.
    /// </summary>
    public List<UserTab> Tabs { get; set; }

    /// <summary>
    /// Time zone the user chose; null when none was chosen.
    /// </summary>
    public UserTimezone Timezone { get; set; }

    /// <summary>
    /// Events are shown less bright; null when the user did not choose.
    /// </summary>
    public bool? ReduceEventBrightness { get; set; }

    /// <summary>
    /// The user is asked when the device's time zone differs from the chosen one.
    /// </summary>
    public bool? AskTimezoneChange { get; set; }

    /// <summary>
    /// The folder tree is shown in the navigation.
    /// </summary>
    public bool? ShowFolderStructureOnNavigation { get; set; }

    /// <summary>
    /// Notification settings of the current device.
    /// </summary>
    public DeviceSettingData DeviceSettings { get; set; }

    /// <summary>
    /// Support contacts of the organisation.
    /// </summary>
    public SupportData Support { get; set; }
}
