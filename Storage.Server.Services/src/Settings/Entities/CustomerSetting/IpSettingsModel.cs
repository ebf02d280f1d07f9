using System.Collections.Generic;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Addresses users (or administrators) may sign in from; the list only applies while Enabled is
/// true.
/// </summary>
public sealed class IpSettingsModel
{
    public bool Enabled { get; set; }
    public List<string> IpAddresses { get; set; }

    public IpSettingsModel Clone() => new IpSettingsModel
    {
        Enabled = Enabled,
        IpAddresses = IpAddresses != null ? new List<string>(IpAddresses) : null
    };
}
