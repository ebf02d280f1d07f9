/*
 * Outcome of a storage-configuration validation: a success flag, the strings for the failed checks
 * and optional details, all set by the constructor and init-only after that.
 */
namespace Storage.Server.Dal.Files.Dto;

public class ValidationStorageConfigurationResultDto
{
    public ValidationStorageConfigurationResultDto(bool success, ICollection<string> failedValidation, object? details = null)
    {
        Success = success;
        FailedValidation = failedValidation;
        Details = details;
    }


    public bool Success { get; init; }

    public ICollection<string> FailedValidation { get; init; }

    public object? Details { get; init; }
}
