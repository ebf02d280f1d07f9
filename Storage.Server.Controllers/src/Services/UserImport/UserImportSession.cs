/*
 * Holds one uploaded import: owner and customer, parsed headers and rows, chosen settings and
 * lifetime, all fixed at creation, plus settable confirmation state.
 */
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;

namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class UserImportSession
{
    internal string ImportId { get; init; } = null!;
    internal UserImportMode Mode { get; init; }
    internal long OwnerUserId { get; init; }
    internal int CustomerId { get; init; }
    internal string FileName { get; init; } = null!;
    internal IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    internal IReadOnlyList<UserImportCsvRow> Rows { get; init; } = Array.Empty<UserImportCsvRow>();
    internal UserImportSettingsDto Settings { get; init; } = null!;
    internal DateTime CreatedAtUtc { get; init; }
    internal DateTime ExpiresAtUtc { get; init; }
    internal bool IsConfirmed { get; set; }
    internal string? ConfirmFingerprint { get; set; }
    internal UserImportConfirmResponse? ConfirmResponse { get; set; }
    /// <summary>
    /// A one-slot semaphore per session, so at most one caller at a time can hold it.
    /// </summary>
    internal SemaphoreSlim ConfirmLock { get; } = new(1, 1);
}
