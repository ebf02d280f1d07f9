/*
 * Defines an IOException for a file migration failure that carries a FailureKind, so callers can
 * tell local space, source, target and integrity problems apart.
 */
namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Диагностируемый отказ конкретного файла.
/// </summary>
public sealed class StorageMigrationException : IOException
{
    public StorageMigrationException(FailureKind reason, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public FailureKind Reason { get; }

    /// <summary>
    /// These are the four causes a failure can be sorted into.
    /// </summary>
    public enum FailureKind
    {
        LocalSpace,
        SourceUnavailable,
        TargetUnavailable,
        IntegrityMismatch,
    }
}
