/*
 * Pairs a version naming status with a version object.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentVersionNameResult
    {
        public DocumentVersionNameStatus Status { get; set; }

        public DocumentVersion Version { get; set; }
    }
}
