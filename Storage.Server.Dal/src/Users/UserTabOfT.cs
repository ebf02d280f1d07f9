using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Dal.Users;

/// <summary>
/// A tab of a user's (or an organisation's default) settings, stored inside the settings JSON.
/// </summary>
/// <typeparam name="T">Payload type the tab is named with; <see cref="UserTab"/> fixes it to object.</typeparam>
public class UserTab<T>
{
    /// <summary>
    /// Id of the tab.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Name shown for the tab.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Kind of the tab.
    /// </summary>
    public TabType Type { get; set; }

    /// <summary>
    /// Tab-specific settings as a JSON string; its shape depends on <see cref="Type"/>.
    /// </summary>
    public string Settings { get; set; }
}

/// <summary>
/// Helpers for <see cref="UserTab"/>.
/// </summary>
public static class UserTabExtensions
{
    /// <summary>
    /// Copy of the tab (the settings string is immutable, so a member copy is a full copy).
    /// </summary>
    public static UserTab Clone(this UserTab tab)
    {
        return new UserTab
        {
            Id = tab.Id,
            Name = tab.Name,
            Type = tab.Type,
            Settings = tab.Settings,
        };
    }
}
