/*
 * S3 storage settings that implement IS3Settings, so the copy constructor accepts any IS3Settings
 * source, including another instance of this class.
 */
using Storage.Server.Contracts.FileStorages;

namespace Storage.Server.Dal.Files.Dto;

public sealed class S3ConfigurationSettingsDto : IS3Settings
{
    public S3ConfigurationSettingsDto(IS3Settings s3Settings)
    {
        // A null source throws before anything is copied.
        ArgumentNullException.ThrowIfNull(s3Settings);

        // All five values are copied as they are, nulls and Secret included.
        Key = s3Settings.Key;
        Secret = s3Settings.Secret;
        SystemName = s3Settings.SystemName;
        Bucket = s3Settings.Bucket;
        Url = s3Settings.Url;
    }

    public S3ConfigurationSettingsDto()
    {
    }

    public string? Key { get; set; }

    public string? Secret { get; set; }

    public string? SystemName { get; set; }

    public string? Bucket { get; set; }
    
    public string? Url { get; set; }
}
