/*
 * Pairs a validity flag with an error message that defaults to null.
 */
namespace Storage.Server.Controllers.Services.Entities;

public sealed record ValidationResult(
    bool IsValid,
    string Error = null!
);
