/*
 * Registers background tasks for mailbox folders and recovers pending folder-delete tasks.
 */
using Storage.Server.Contracts.BackgroundTasks;

namespace Storage.Server.Services.Emails;

public interface IEmailTasksRegistrationService
{
    Task RegisterFolderCleanupTaskAsync(long userEmailId, long folderId, int folderVersion);

    /// <summary>
    /// The result is a nullable task id, so callers must handle null.
    /// </summary>
    Task<long?> RegisterFolderDeleteTaskAsync(
        EmailFolderDeleteTaskInfo info,
        IReadOnlyCollection<long> folderIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a count as an int.
    /// </summary>
    Task<int> RecoverFolderDeleteTasksAsync(long userEmailId, CancellationToken cancellationToken = default);
}
