/*
 * Pairs a document FromId with the ToId it maps to.
 */
namespace Storage.Server.Dal.Files;

public sealed class ExportedDocument
{
    public long FromId { get; set; }

    public long ToId { get; set; }
}
