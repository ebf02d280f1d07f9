/*
 * Exposes a stored StorageConfiguration with its settings as typed objects. The constructor parses
 * config.Json into the S3 or file-system settings chosen by Type, and GetJson turns the matching
 * settings back into JSON by the same Type. GetChangedFields compares the object with an
 * UpdateStorageConfigurationDto to name what an update would alter. Only the settings property
 * that matches Type is filled at construction.
 */
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;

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
        // IsDefault comes from the name, not from config.IsDefault: only a configuration named
        // exactly "default", matched case-sensitively, counts as the default.
        IsDefault = config.Name == "default";
        HaveFiles = haveFiles;
        OwnerId = config.OwnerId;

        // The plain and encrypted variants of one storage kind share a JSON shape. Any other Type
        // throws NotSupportedException and fails construction.
        switch (config.Type)
        {
            case StorageConfigurationType.S3:
            case StorageConfigurationType.S3Encrypted:
                S3ConfigurationSettings = JsonConvert.DeserializeObject<S3ConfigurationSettingsDto>(config.Json);
                break;

            case StorageConfigurationType.Fs:
            case StorageConfigurationType.FsEncrypted:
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

    public S3ConfigurationSettingsDto S3ConfigurationSettings { get; set; }

    public FsConfigurationSettingsDto FsConfigurationSettings { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsDefault { get; init; }

    public bool HaveFiles { get; init; }

    public long OwnerId { get; init; }

    /// <summary>
    /// An unknown Type here raises ApiException with BadRequest, unlike the constructor. Null
    /// settings of the matching kind serialize to the string "null".
    /// </summary>
    public string GetJson()
    {
        return Type switch
        {
            StorageConfigurationType.S3 or StorageConfigurationType.S3Encrypted => JsonConvert.SerializeObject(
                S3ConfigurationSettings),
            StorageConfigurationType.Fs or StorageConfigurationType.FsEncrypted => JsonConvert.SerializeObject(
                FsConfigurationSettings),
            _ => throw new ApiException(ApiStatusCode.BadRequest, "Unknown type of storage.")
        };
    }

    /// <summary>
    /// Returns property names rather than values, and an empty list means no compared part differs.
    /// IsEnabled, IsEncrypted and OwnerId are never compared.
    /// </summary>
    public ICollection<string> GetChangedFields(UpdateStorageConfigurationDto storageConfigurationDto)
    {
        ArgumentNullException.ThrowIfNull(storageConfigurationDto);

        var fields = new List<string>();

        if (storageConfigurationDto.Name != Name)
        {
            fields.Add(nameof(Name));
        }

        // A type change adds Type and both settings names, then returns without comparing
        // settings. For example, S3 to S3Encrypted with the same name yields Type,
        // S3ConfigurationSettings and FsConfigurationSettings.
        if (storageConfigurationDto.Type != Type)
        {
            fields.Add(nameof(Type));
            fields.Add(nameof(S3ConfigurationSettings));
            fields.Add(nameof(FsConfigurationSettings));

            return fields;
        }

        switch (Type)
        {
            case StorageConfigurationType.S3:
            case StorageConfigurationType.S3Encrypted:
                // Null on only one side counts as a change even when every value matches. For
                // example, an update holding an empty settings object against null current
                // settings is listed, although each ?. comparison sees null equal to null.
                if ((storageConfigurationDto.S3ConfigurationSettings == null && S3ConfigurationSettings != null) ||
                    (storageConfigurationDto.S3ConfigurationSettings != null && S3ConfigurationSettings == null) ||
                    storageConfigurationDto.S3ConfigurationSettings?.Bucket !=
                    S3ConfigurationSettings?.Bucket ||
                    storageConfigurationDto.S3ConfigurationSettings?.Key != S3ConfigurationSettings?.Key ||
                    storageConfigurationDto.S3ConfigurationSettings?.Secret != S3ConfigurationSettings?.Secret ||
                    storageConfigurationDto.S3ConfigurationSettings?.SystemName !=
                    S3ConfigurationSettings?.SystemName ||
                    storageConfigurationDto.S3ConfigurationSettings?.Url != S3ConfigurationSettings?.Url)
                {
                    fields.Add(nameof(S3ConfigurationSettings));
                }

                break;
            case StorageConfigurationType.Fs:
            case StorageConfigurationType.FsEncrypted:
                // Applies the same rule to file-system settings, with Host as the only value
                // compared.
                if ((storageConfigurationDto.FsConfigurationSettings == null &&
                     FsConfigurationSettings != null)
                    || (storageConfigurationDto.FsConfigurationSettings != null &&
                        FsConfigurationSettings == null)
                    || storageConfigurationDto.FsConfigurationSettings?.Host !=
                    FsConfigurationSettings?.Host)
                {
                    fields.Add(nameof(FsConfigurationSettings));
                }

                break;
        }

        return fields;
    }
}
