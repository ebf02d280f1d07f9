/*
 * Carries a document id, a destination directory id, a UserTask and a User, all with public
 * setters.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class UnarchivingFileDirectoryMessage
{
    public long     DocumentId  { get; set; }
    public long     DestDirId   { get; set; }
    public UserTask Task        { get; set; }
    public User     User        { get; set; }
}
