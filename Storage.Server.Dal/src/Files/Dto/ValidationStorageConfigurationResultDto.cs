/*
 * Holds the result of validating a storage configuration: a success flag, the names of the failed
 * checks, and optional details that default to null when omitted.
 */
namespace Storage.Server.Dal.Files.Dto;

public class ValidationStorageConfigurationResultDto
{
    public ValidationStorageConfigurationResultDto(bool success,
        ICollection<string> failedValidation,
        object details = null)
    {
        Success = success;
        FailedValidation = failedValidation;
        Details = details;
    }

    public bool Success { get; init; }

    public ICollection<string> FailedValidation { get; init; }

    public object Details { get; init; }
}
