/*
 * Data holder for creating a document: name, MIME type and a Uid string, with optional link access
 * and a DirectoryId that may be null.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Services
{
    public sealed class CreateDocumentRequest
    {
        public long? DirectoryId { get; set; }

        public string Name { get; set; }

        public string MimeType { get; set; }

        public LinkItem AccessByLink { get; set; }

        public string Uid { get; set; }
    }
}
