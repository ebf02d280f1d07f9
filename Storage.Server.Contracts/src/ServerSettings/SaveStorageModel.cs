/*
 * Wraps one nullable storage Id; ServerSettingsModel carries it as Storage.
 */
namespace Storage.Server.Contracts.ServerSettings;

public sealed class SaveStorageModel
{
    public long? Id { get; set; }
}
