/*
 * Validity flag plus an error text that defaults to null.
 */
namespace Storage.Server.Services.Entities;

public sealed record ValidationResult(bool IsValid, string Error = null)
{
    public bool IsValid { get; init; } = IsValid;

    public string Error { get; init; } = Error;
}
