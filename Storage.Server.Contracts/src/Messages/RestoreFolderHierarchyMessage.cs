/*
 * Carries one optional directory id, a collection of directory ids and a DeleteSourceFolder flag
 * that defaults to false.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class RestoreFolderHierarchyMessage
{
    public bool DeleteSourceFolder { get; set; }

    public long? DirectoryId { get; set; }

    public ICollection<long> DirectoryIds { get; set; }
}
