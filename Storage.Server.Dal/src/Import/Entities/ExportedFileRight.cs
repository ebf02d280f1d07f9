/*
 * Holds one file-share grant for export: the tenant, the shared entity as EntityId plus an int
 * EntityType, the subject and the owner, and the FileShare level in Security.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a file-share grant.
/// </summary>
public sealed class ExportedFileRight
{
    public int TenantId { get; set; }
    public long EntityId { get; set; }
    public int EntityType { get; set; }

    public string? Subject { get; set; }

    public string? Owner { get; set; }
    public FileShare Security { get; set; }

    public string? PasswordHash { get; set; }

    /// <summary>
    /// ExpDate is nullable while Timestamp is required.
    /// </summary>
    public DateTime? ExpDate { get; set; }

    public DateTime Timestamp { get; set; }
}
