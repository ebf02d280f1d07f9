namespace Storage.Server.Dal.Settings.Entities;

/// <summary>
/// Per-device settings JSON, owned by the user the device is bound to.
/// </summary>
public sealed class DeviceSetting
{
    public long DeviceId { get; set; }

    /// <summary>
    /// Пользователем к которому привязано устройство. Является владельцем настроек.
    /// </summary>
    public long UserId { get; set; }

    public string Json { get; set; }
}
