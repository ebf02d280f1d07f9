/*
 * Starts and stops mailbox background work, and queues inbox fetches, folder syncs, sends and
 * folder cleanup or delete jobs.
 */
using Storage.Server.Contracts.BackgroundTasks;

namespace Storage.Server.Services.Emails;

public interface IEmailTasksService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    void RequestFetchInbox(long userEmailId);

    void RequestSyncFolders(long userEmailId);

    void EnqueueSendItems(IReadOnlyCollection<long> sendItemIds);

    /// <summary>
    /// Each queued job pairs a background task id with its info payload.
    /// </summary>
    void EnqueueCleanupFolderTask(long backgroundTaskId, EmailFolderCleanupTaskInfo info);

    void EnqueueDeleteFolderTask(long backgroundTaskId, EmailFolderDeleteTaskInfo info);
}
