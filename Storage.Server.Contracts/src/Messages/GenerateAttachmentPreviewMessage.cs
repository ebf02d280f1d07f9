/*
 * Carries a list of entity ids, a user email id, a Uid number, a folder path string and a
 * UserTask.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class GenerateAttachmentPreviewMessage
{
    public List<long> EntityIds   { get; set; }
    public long       UserEmailId { get; set; }
    public long       Uid         { get; set; }
    public string     FolderPath  { get; set; }
    public UserTask   Task        { get; set; }
}
