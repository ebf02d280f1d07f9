/*
 * Fields for changing an existing directory identified by Id: name, description, order, color,
 * icon, role and user ids, and whether to send a notification.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities
{
    public sealed class UpdateDocumentDirectoryRequest
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int Order { get; set; }

        public string Color { get; set; }

        public long? IconId { get; set; }

        public List<long> RoleIds { get; set; }

        public List<long> UserIds { get; set; }

        public bool SendNotification { get; set; }

    }
}
