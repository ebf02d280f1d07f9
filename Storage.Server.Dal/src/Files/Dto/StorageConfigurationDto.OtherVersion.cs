/*
 * Wraps a stored storage configuration for the API side. The constructor copies its columns and
 * parses the JSON column into either the S3 or the file-storage settings object, chosen by Type.
 * GetJson turns the matching settings back into JSON, and GetChangedFields compares an update
 * request with this snapshot. The other settings property stays null, so Type decides which one
 * each method reads. Each switch covers the same four types; any other type fails with
 * NotSupportedException when built and with a bad-request ApiException when serialised.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;
using Newtonsoft.Json;

namespace Storage.Server.Dal.Files.Dto;

public sealed class StorageConfigurationDto
{
    public StorageConfigurationDto(StorageConfiguration config, bool haveFiles)
    {
        ArgumentNullException.ThrowIfNull(config);

        Id = config.Id;
        Name = config.Name;
        Status = config.Status;
        Type = config.Type;
        IsEnabled = config.IsEnabled;
        // A configuration counts as default only by its name, through an exact, case-sensitive
        // match of "default".
        IsDefault = config.Name == "default";
        HaveFiles = haveFiles;
        OwnerId = config.OwnerId;

        // Only one settings property is filled here; for example, a FileStorage row leaves
        // S3ConfigurationSettings null.
        switch (config.Type)
        {
            case StorageConfigurationType.AmazonS3:
            case StorageConfigurationType.S3MultiBucket:
                S3ConfigurationSettings = JsonConvert.DeserializeObject<S3ConfigurationSettingsDto>(config.Json);
                break;
            case StorageConfigurationType.FileStorage:
            case StorageConfigurationType.FileStorageMultiStorage:
                FsConfigurationSettings = JsonConvert.DeserializeObject<FsConfigurationSettingsDto>(config.Json);
                break;
            default:
                throw new NotSupportedException();
        }
    }

    public long Id { get; init; }

    public string Name { get; init; }

    public int Status { get; init; }

    public StorageConfigurationType Type { get; set; }

    public S3ConfigurationSettingsDto? S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto? FsConfigurationSettings { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsDefault { get; init; }

    public bool HaveFiles { get; init; }

    public long OwnerId { get; init; }

    public string GetJson() =>
        
        Type switch
        {
            StorageConfigurationType.AmazonS3 or StorageConfigurationType.S3MultiBucket =>
                JsonConvert.SerializeObject(S3ConfigurationSettings!),
            StorageConfigurationType.FileStorage or StorageConfigurationType.FileStorageMultiStorage =>
                JsonConvert.SerializeObject(FsConfigurationSettings!),
            _ => throw new ApiException(ApiStatusCode.BadRequest, "Unknown type of storage.")
        };

    /// <summary>
    /// Returns property names, not values; an empty list means the request changes nothing this
    /// method compares.
    /// </summary>
    public ICollection<string> GetChangedFields(UpdateStorageConfigurationDto storageConfigurationDto)
    {
        ArgumentNullException.ThrowIfNull(storageConfigurationDto);
        
        var changedProps = new List<string>();

        if (storageConfigurationDto.Name != Name)
        {
            changedProps.Add(nameof(Name));
        }

        // A type change means either settings object may be replaced, so all three names are
        // reported at once and the settings themselves are not compared.
        if (storageConfigurationDto.Type != Type)
        {
            changedProps.Add(nameof(Type));
            changedProps.Add(nameof(S3ConfigurationSettings));
            changedProps.Add(nameof(FsConfigurationSettings));

            return changedProps;
        }

        // Cases are tried in order, so the guarded case of each storage family must stay above its
        // unguarded one, or the null checks would never run.
        switch (Type)
        {
            // Matches when exactly one of the request's and the current S3 settings is null. When
            // both are null it falls to the next case, where each null-conditional comparison is
            // null == null and nothing is reported.
            case StorageConfigurationType.AmazonS3 or StorageConfigurationType.S3MultiBucket when
                storageConfigurationDto.S3ConfigurationSettings is null && S3ConfigurationSettings is not null or
                    null && S3ConfigurationSettings is not null ||
                storageConfigurationDto.S3ConfigurationSettings is not null && S3ConfigurationSettings is null or
                    not null && S3ConfigurationSettings is null:

                changedProps.Add(nameof(S3ConfigurationSettings));
                break;
            case StorageConfigurationType.AmazonS3 or StorageConfigurationType.S3MultiBucket:
                var s3StorageSettings = storageConfigurationDto.S3ConfigurationSettings;
                var s3Settings = S3ConfigurationSettings;

                // Bucket, SystemName, Url, Key and Secret are compared.
                if (s3StorageSettings?.Bucket == s3Settings?.Bucket &&
                    s3StorageSettings?.SystemName == s3Settings?.SystemName &&
                    s3StorageSettings?.Url == s3Settings?.Url &&
                    s3StorageSettings?.Key == s3Settings?.Key &&
                    s3StorageSettings?.Secret == s3Settings?.Secret)
                {
                    break;
                }

                // Any difference among the five compared values reports the whole settings object
                // as changed.
                changedProps.Add(nameof(S3ConfigurationSettings));
                break;
            // Same rule as for S3: matches only when exactly one of the two file-storage settings
            // is null.
            case StorageConfigurationType.FileStorage or StorageConfigurationType.FileStorageMultiStorage when
                storageConfigurationDto.FsConfigurationSettings is null && FsConfigurationSettings is not null or
                    null && FsConfigurationSettings is not null ||
                storageConfigurationDto.FsConfigurationSettings is not null && FsConfigurationSettings is null or
                    not null && FsConfigurationSettings is null:

                changedProps.Add(nameof(FsConfigurationSettings));
                break;
            case StorageConfigurationType.FileStorage or StorageConfigurationType.FileStorageMultiStorage:
                var fsStorageSettings = storageConfigurationDto.FsConfigurationSettings;
                var fsSettings = FsConfigurationSettings;

                // Host is the only value compared for file storage, and two null settings count as
                // equal.
                if (fsStorageSettings?.Host == fsSettings?.Host)
                {
                    break;
                }

                changedProps.Add(nameof(FsConfigurationSettings));
                break;
        }

        // Holds nothing when the type and the compared settings all match.
        return changedProps;
    }
}
