/*
 * Input for mapping document infos for a user, carrying the originating get-document request and a
 * MapDocumentRequestType value.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    public sealed class MapDocumentRequest
    {
        public User User { get; set; }

        public List<DocumentInfo> DocumentInfos { get; set; }

        public GetDocument DocumentRequest { get; set; }

        public MapDocumentRequestType Type { get; set; }
    }
}
