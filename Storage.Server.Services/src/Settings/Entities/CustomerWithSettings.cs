using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// An organisation with its stored settings.
/// </summary>
public sealed class CustomerWithSettings
{
    /// <summary>
    /// The organisation.
    /// </summary>
    public Customer Customer { get; set; }

    /// <summary>
    /// Its settings; null when none are stored.
    /// </summary>
    public CustomerSettingDataModel Settings { get; set; }
}
