/*
 * Carries a version rename request: document and file ids, the new name, the expected revision,
 * the user and a request id.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentVersionNameUpdate
    {
        public long DocumentId { get; set; }

        public long FileId { get; set; }

        public string Name { get; set; }

        public int ExpectedRevision { get; set; }

        public long UserId { get; set; }

        public string RequestId { get; set; }
    }
}
