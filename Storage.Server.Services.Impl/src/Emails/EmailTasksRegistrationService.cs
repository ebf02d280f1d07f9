/*
 * Registers email background tasks by saving an EmailBackgroundTask record with Running status and
 * the task info serialized as its payload, then publishing a bus message that carries the record's
 * id and the same info. Folder cleanup uses a plain session and logs any error instead of
 * throwing. Folder deletion marks the folders as deleting and creates the task in one
 * ReadCommitted transaction, and publishes only after that transaction commits. Recovery rebuilds
 * delete tasks for folders left in the deleting state, creating one task for each top-most
 * deleting folder.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Emails;


public sealed class EmailTasksRegistrationService: IEmailTasksRegistrationService
{
    private readonly ILogger _logger;
    private readonly IEmailBackgroundTaskRepository _backgroundTaskRepository;
    private readonly ISessionProvider _sessionProvider;
    private readonly ISingleRmqBus _rmqBus;
    private readonly ITransactionalSessionProvider _transactionalSessionProvider;
    private readonly IEmailFolderRepository _folderRepository;

    public EmailTasksRegistrationService(
        ILogger<EmailTasksRegistrationService> logger,
        IEmailBackgroundTaskRepository backgroundTaskRepository,
        ISessionProvider sessionProvider,
        ISingleRmqBus rmqBus,
        ITransactionalSessionProvider transactionalSessionProvider,
        IEmailFolderRepository folderRepository)
    {
        _logger = logger;
        _backgroundTaskRepository = backgroundTaskRepository;
        _sessionProvider = sessionProvider;
        _rmqBus = rmqBus;
        _transactionalSessionProvider = transactionalSessionProvider;
        _folderRepository = folderRepository;
    }
    
    /// <summary>
    /// The same cleanupTaskInfo instance is serialized into the stored payload and sent in the
    /// message, so the record and the message describe the same folder and version.
    /// </summary>
    public async Task RegisterFolderCleanupTaskAsync(long userEmailId, long folderId, int folderVersion)
    {
        var cleanupTaskInfo = new EmailFolderCleanupTaskInfo
        {
            UserEmailId = userEmailId,
            FolderVersion = folderVersion,
            FolderId = folderId
        };

        var task = new EmailBackgroundTask
        {
            Type = EmailBackgroundTaskType.EmailFolderCleanup,
            UserEmailId = userEmailId,
            CreatedAtUtc = DateTime.UtcNow,
            Status = BackgroundTaskStatus.Running,
            Payload = EmailTaskInfoPayloadSerializer.SerializeTaskInfo(cleanupTaskInfo)
        };

        // This is a plain session with no transaction, so a record created before a publish
        // failure stays in storage.
        using var ctx = _sessionProvider.Get();

        try
        {
            // The message takes its BackgroundTaskId from the record returned by CreateAsync.
            var createdTask = await _backgroundTaskRepository.CreateAsync(task, ctx)
                .ConfigureAwait(false);

            var message = new EmailFolderCleanupMessage
            {
                BackgroundTaskId = createdTask.Id,
                Info = cleanupTaskInfo
            };

            _rmqBus.Publish(message);
        }
        catch(Exception e)
        {
            // Errors from both creation and publishing end here and are not rethrown, so the
            // caller's task completes either way.
            _logger.LogError(e, "Error while registering folder cleanup task");
        }
    }

    /// <summary>
    /// Returns the new task id, or null when MarkDeletingAsync reports that no folder was marked,
    /// in which case no task is created or published.
    /// </summary>
    public async Task<long?> RegisterFolderDeleteTaskAsync(
        EmailFolderDeleteTaskInfo info,
        IReadOnlyCollection<long> folderIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(folderIds);

        var task = NewFolderDeleteTask(info);

        // Folder marking and task creation share this transaction, so both become visible together
        // at Commit.
        using (var ctx = _transactionalSessionProvider
                   .BeginTransaction(ConstsRepositories.StorageServerConnection, System.Data.IsolationLevel.ReadCommitted))
        {
            var marked = await _folderRepository
                .MarkDeletingAsync(folderIds, ctx, cancellationToken)
                .ConfigureAwait(false);

            // Returning here skips Commit, and the transaction is then disposed without
            // committing.
            if (marked == 0)
                return null;
            
            await _backgroundTaskRepository.CreateAsync(task, ctx)
                .ConfigureAwait(false);

            ctx.Commit();
        }

        // Publishing happens after the using block, so the message is sent only after the commit.
        // A publish failure is logged inside PublishFolderDelete, and the id is still returned.
        PublishFolderDelete(task.Id, info);

        return task.Id;
    }

    /// <summary>
    /// Returns the number of tasks created, one for each root among the folders the repository
    /// reports as deleting for this mailbox.
    /// </summary>
    public async Task<int> RecoverFolderDeleteTasksAsync(
        long userEmailId,
        CancellationToken cancellationToken = default)
    {
        var deletingFolders = await _folderRepository.GetDeletingFoldersAsync(userEmailId, cancellationToken)
            .ConfigureAwait(false);

        if (deletingFolders.Count == 0)
            return 0;

        var deletingIds = deletingFolders.Select(x => x.Id).ToHashSet();
        // A folder counts as a root when it has no parent or its parent is not deleting. Example:
        // deleting folders 5 (parent 1, not deleting), 6 (parent 5) and 7 (no parent) give roots 5
        // and 7, and folder 6 is left to the task for 5.
        var roots = deletingFolders.Where(x => x.ParentId == null || !deletingIds.Contains(x.ParentId.Value)).ToList();

        using var ctx = _sessionProvider.Get();

        var userFolders = _folderRepository.GetByEmailId(userEmailId, ctx);
        // With no Trash folder in the mailbox, TrashFolderId is 0.
        var trashId = userFolders.FirstOrDefault(x => x.Type == Server.Contracts.Entities.Email.EmailFolderType.Trash)?.Id ?? 0;

        foreach (var root in roots)
        {
            var info = new EmailFolderDeleteTaskInfo
            {
                UserEmailId = userEmailId,
                RootFolderId = root.Id,
                TrashFolderId = trashId,
                Mode = EmailFolderDeleteMode.ImapThenDelete
            };

            // Each root gets its own task in the shared non-transactional session and is published
            // right away, before the next root is handled.
            var task = NewFolderDeleteTask(info);
            await _backgroundTaskRepository.CreateAsync(task, ctx).ConfigureAwait(false);
            PublishFolderDelete(task.Id, info);
        }

        if (_logger.IsEnabled(LogLevel.Warning))
            _logger.LogWarning(
                "Mailbox {UserEmailId}: {Count} folder delete tasks recovered for folders [{RootIds}] without an active task",
                userEmailId, roots.Count, string.Join(",", roots.Select(x => x.Id)));

        return roots.Count;
    }

    /// <summary>
    /// Shared by registration and recovery so that both build delete tasks with the same type,
    /// status and payload format.
    /// </summary>
    private static EmailBackgroundTask NewFolderDeleteTask(EmailFolderDeleteTaskInfo info) => new()
    {
        Type = EmailBackgroundTaskType.EmailFolderDelete,
        UserEmailId = info.UserEmailId,
        CreatedAtUtc = DateTime.UtcNow,
        Status = BackgroundTaskStatus.Running,
        Payload = EmailTaskInfoPayloadSerializer.SerializeTaskInfo(info)
    };

    /// <summary>
    /// Publish errors are logged, not thrown, because the task record already exists by the time
    /// this runs.
    /// </summary>
    private void PublishFolderDelete(long backgroundTaskId, EmailFolderDeleteTaskInfo info)
    {
        try
        {
            _rmqBus.Publish(new EmailFolderDeleteMessage { BackgroundTaskId = backgroundTaskId, Info = info });
        }
        catch(Exception e) 
        {
            if (_logger.IsEnabled(LogLevel.Error))
                _logger.LogError(e, "Folder delete task {TaskId} is registered, but the message was not published",
                    backgroundTaskId);
        }
    }
}
