/*
 * Carries the list of item ids to move, the destination directory id, a UserTask, a User and a
 * CopyRules value, all with public setters.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class MoveDirectoryMessage
{
    public List<long>   Items         { get; set; }
    public long         ToDirectoryId { get; set; }
    public UserTask     Task          { get; set; }
    public User         User          { get; set; }
    public CopyRules    Rule          { get; set; }
}
