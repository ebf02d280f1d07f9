/*
 * Pairs a FromId with a ToId, both longs.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class ExportedDocumentOrDirectory
    {
        public long FromId { get; set; }
        public long ToId { get; set; }
    }
}
