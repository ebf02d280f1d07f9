/*
 * Carries the input for creating a storage configuration: a name, the storage type, S3 or
 * file-system settings, and an encryption flag.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Dto;

/// <summary>
/// Данные для создания настроек хранилища
/// </summary>
public sealed class AddStorageConfigurationDto
{
    public string Name { get; set; }

    public StorageConfigurationType Type { get; set; }

    public S3ConfigurationSettingsDto S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto FsConfigurationSettings { get; set; }

    public bool IsEncrypted { get; set; }
}
