/*
 * Maps a string FromId to a numeric ToId within one TenantId.
 */
namespace Storage.Server.Dal.Files.Entities;

public sealed class ExportedUser
{
    public string FromId { get; set; }

    public long ToId { get; set; }

    public int TenantId { get; set; }
}
