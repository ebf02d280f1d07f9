/*
 * Input for changing a storage configuration; it adds IsEnabled and OwnerId to the fields of the
 * add request and keeps the S3 and file-system settings as separate optional fields.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Dto;

public sealed class UpdateStorageConfigurationDto
{
    public string? Name { get; set; }

    public StorageConfigurationType Type { get; set; }

    public S3ConfigurationSettingsDto? S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto? FsConfigurationSettings { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsEncrypted { get; set; }
    
    public long OwnerId { get; set; }
}
