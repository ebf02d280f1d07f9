/*
 * Carries document and file ids, a destination directory id, a Type string, a UserTask, and the
 * full User object rather than only an id.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages.RecognitionDocument;

public sealed class RecognitionDocumentStartMessage
{
    public long DocumentId { get; set; }
    public long FileId { get; set; }
    public long DestDirId { get; set; }
    public string Type { get; set; }
    public UserTask Task { get; set; }
    public User User { get; set; }
}
