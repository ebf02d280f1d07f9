/*
 * Carries only the id of the document whose versions are rotated.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class RotateDocumentVersionsMessage
{
    public long DocumentId { get; set; }
}
