namespace Storage.Server.Dal.Settings.Entities;

/// <summary>
/// Настройки пользователя
/// </summary>
public sealed class UserSetting
{
    /// <summary>
    /// Id пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Настройки в JSON
    /// </summary>
    public string Json { get; set; }
}
