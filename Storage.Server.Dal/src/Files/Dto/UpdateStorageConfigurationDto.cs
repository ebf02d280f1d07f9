/*
 * Carries the requested new state of a storage configuration.
 * StorageConfigurationDto.GetChangedFields compares its name, type and settings, but not
 * IsEnabled, IsEncrypted or OwnerId.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Dto;

public sealed class UpdateStorageConfigurationDto
{
    public string Name { get; set; }

    public StorageConfigurationType Type { get; set; }

    public S3ConfigurationSettingsDto S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto FsConfigurationSettings { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsEncrypted { get; set; }

    public long OwnerId { get; set; }
}
