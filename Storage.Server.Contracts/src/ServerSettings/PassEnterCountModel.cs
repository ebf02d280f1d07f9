/*
 * Switch plus integer Count; ServerSettingsModel holds it as PassEnterCount.
 */
namespace Storage.Server.Contracts.ServerSettings;

public class PassEnterCountModel
{
    public bool Enabled { get; set; }
    public int Count { get; set; }
}
