/*
 * File-system storage settings that hold only a Host; an instance is either built empty or copied
 * from ApiFsSettings.
 */
using Storage.Server.Contracts.FileStorages;

namespace Storage.Server.Dal.Files.Dto;

public sealed class FsConfigurationSettingsDto
{
    public FsConfigurationSettingsDto(ApiFsSettings apiFsSettings)
    {
        // Null input throws ArgumentNullException before Host is read.
        ArgumentNullException.ThrowIfNull(apiFsSettings);
        
        Host = apiFsSettings.Host;
    }

    public FsConfigurationSettingsDto()
    {
    }

    public string? Host { get; set; }
}
