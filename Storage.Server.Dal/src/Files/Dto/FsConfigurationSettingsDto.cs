/*
 * Holds the host of a file-system storage. It is copied from an ApiFsSettings that must not be
 * null, or set later after the parameterless constructor.
 */
using Storage.Server.Contracts.FileStorages;

namespace Storage.Server.Dal.Files.Dto;

public sealed class FsConfigurationSettingsDto
{
    public FsConfigurationSettingsDto(ApiFsSettings apiFsSettings)
    {
        ArgumentNullException.ThrowIfNull(apiFsSettings);

        Host = apiFsSettings.Host;
    }

    public FsConfigurationSettingsDto()
    {
    }

    public string Host { get; set; }
}
