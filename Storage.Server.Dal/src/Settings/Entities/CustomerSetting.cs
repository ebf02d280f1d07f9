namespace Storage.Server.Dal.Settings.Entities;

/// <summary>
/// Настройки арендатора
/// </summary>
public sealed class CustomerSetting
{
    /// <summary>
    /// Id арендатора
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Настройки в JSON
    /// </summary>
    public string Json { get; set; }

    /// <summary>
    /// Версия настроек
    /// </summary>
    public long Version { get; set; }
}
