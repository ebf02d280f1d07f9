/*
 * Describes one storage backend: id, name, integer type, optional S3 or file-system settings, and
 * enabled and encrypted flags.
 */
namespace Storage.Server.Contracts.ServerSettings;

using Storage.Server.Contracts.FileStorages;

public sealed class StorageConfigurationSettings
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public int Type { get; set; }
    public S3SettingsBase? S3ConfigurationSettings { get; set; }
    public ApiFsSettings? FsConfigurationSettings { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsEncrypted { get; set; }
}
