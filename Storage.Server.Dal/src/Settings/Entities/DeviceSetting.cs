namespace Storage.Server.Dal.Settings.Entities;

/// <summary>
/// Настройки устройства
/// </summary>
public sealed class DeviceSetting
{
    /// <summary>
    /// Id устройства
    /// </summary>
    public long DeviceId { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Настройки в JSON
    /// </summary>
    public string Json { get; set; }
}
