/*
 * On/off switch with two nullable lists of IP address strings.
 */
namespace Storage.Server.Contracts.ServerSettings;

public sealed class IpSettingsModel
{
    public bool Enabled { get; set; }
    public List<string>? IpAdresses { get; set; }
    public List<string>? IpAddresses { get; set; }
}
