/*
 * Settings record pairing an on/off switch with a count, copyable through Clone.
 */
namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

public sealed class PassEnterCountModel
{
    public bool Enabled { get; set; }
    public int Count { get; set; }

    /// <summary>
    /// A memberwise copy is fully independent here, since both fields are value types.
    /// </summary>
    public PassEnterCountModel Clone() => (PassEnterCountModel)MemberwiseClone();
}
