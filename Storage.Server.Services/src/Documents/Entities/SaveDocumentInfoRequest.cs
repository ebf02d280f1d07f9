/*
 * Input for saving a batch of documents into one directory, with user and role ids, an access
 * level and modifier, the acting user, and flags to skip conversion and to notify.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    public sealed class SaveDocumentInfoRequest
    {
        public List<DocumentInfo> Documents { get; set; }

        public List<long> UserIds { get; set; }

        public List<long> RoleIds { get; set; }

        public AccessType AccessType { get; set; }

        public FileAccessModifier AccessModifier { get; set; }

        public DocumentDirectoryDataModel Directory { get; set; }

        public User User { get; set; }

        public bool IsSkipConvert { get; set; }

        public bool Notify { get; set; }
    }
}
