/*
 * Carries only the id of the directory whose size is recalculated.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class RecalcDirectorySizeMessage
{
    public long DirectoryId { get; set; }
}
