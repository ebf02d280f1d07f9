/*
 * Maps one numeric id, FromId, to another, ToId.
 */
namespace Storage.Server.Dal.Files.Entities;

public sealed class ExportedDocumentOrDirectory
{
    public long FromId { get; set; }

    public long ToId { get; set; }
}
