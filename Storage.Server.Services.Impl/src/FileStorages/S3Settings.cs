using Microsoft.Extensions.Configuration;
using Storage.Server.Contracts.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// S3 settings of the server, read once from the "S3Settings" section (Key, Secret, SystemName,
/// Bucket, Url); a missing value stays null.
/// </summary>
public sealed class S3Settings : S3SettingsBase
{
    /// <summary> Configuration section the settings are read from. </summary>
    public const string SectionName = "S3Settings";

    public S3Settings(IConfiguration configuration)
    {
        var section = configuration?.GetSection(SectionName);
        if (section == null)
        {
            return;
        }

        Key = section[nameof(Key)];
        Secret = section[nameof(Secret)];
        SystemName = section[nameof(SystemName)];
        Bucket = section[nameof(Bucket)];
        Url = section[nameof(Url)];
    }
}
