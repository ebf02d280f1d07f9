/*
 * Input for a new storage configuration; the S3 and file-system settings are separate nullable
 * fields, and nothing here ties them to Type.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Dto;

public sealed class AddStorageConfigurationDto
{
    public string? Name { get; set; }

    public StorageConfigurationType Type { get; set; }

    public S3ConfigurationSettingsDto? S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto? FsConfigurationSettings { get; set; }

    public bool IsEncrypted { get; set; }
}
