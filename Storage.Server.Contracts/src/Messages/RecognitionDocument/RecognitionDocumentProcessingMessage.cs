/*
 * Carries a destination directory id, a UserTask and a user id given as a plain long.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages.RecognitionDocument;

public sealed class RecognitionDocumentProcessingMessage
{
    public long ToDirectoryId { get; set; }

    public UserTask Task { get; set; }

    public long UserId { get; set; }
}
