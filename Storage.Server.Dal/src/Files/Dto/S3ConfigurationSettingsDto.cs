/*
 * Holds the five IS3Settings values of an S3 storage. The copying constructor rejects a null
 * source and copies each value, while the parameterless constructor leaves all five null.
 */
using Storage.Server.Contracts.FileStorages;

namespace Storage.Server.Dal.Files.Dto;

public sealed class S3ConfigurationSettingsDto : IS3Settings
{
    public S3ConfigurationSettingsDto(IS3Settings s3Settings)
    {
        ArgumentNullException.ThrowIfNull(s3Settings);

        Key = s3Settings.Key;
        Secret = s3Settings.Secret;
        SystemName = s3Settings.SystemName;
        Bucket = s3Settings.Bucket;
        Url = s3Settings.Url;
    }

    public S3ConfigurationSettingsDto()
    {
    }

    public string Key { get; set; }
    public string Secret { get; set; }
    public string SystemName { get; set; }
    public string Bucket { get; set; }
    public string Url { get; set; }
}
