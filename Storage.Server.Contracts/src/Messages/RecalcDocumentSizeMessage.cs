/*
 * Carries only the id of the document whose size is recalculated.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class RecalcDocumentSizeMessage
{
    public long DocumentId { get; set; }
}
