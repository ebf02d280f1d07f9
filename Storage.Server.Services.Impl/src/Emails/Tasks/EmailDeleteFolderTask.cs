namespace Storage.Server.Services.Impl.Emails.Tasks;

using Bsa.Msa.RabbitMq.Core;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Entities.Email;
using FolderPayload = Storage.Server.Contracts.BackgroundTasks.EmailTaskInfoPayloadSerializer;

/// <summary>
/// Deletes one folder tree in rounds: Deleting → Moving → MovingToArchive → Archived, then removes
/// the local rows. Any round may stop at the deadline and pick up from the stored statuses.
/// </summary>
public sealed class EmailDeleteFolderTask : EmailFolderTask
{
    private readonly IEmailMessageRepository _messageRepository;
    private readonly IEmailFolderRepository _folderRepository;
    private readonly ISessionProvider _sessionProvider;
    private readonly EmailAttachmentCleaner _attachmentCleaner;
    private readonly IEmailFolderDeleteImap _imap;
    private readonly ISystemClock _clock;
    private readonly ILogger _logger;
    private readonly EmailFolderDeleteTaskInfo _info;
    private string? _failure;    

    const int MaxItemsPerBatch = 100;
    
    // Production constructor: the real IMAP implementation is created by the constructor below.
    public EmailDeleteFolderTask(
        long userEmailId, 
        EmailBackgroundTask backgroundTask,
        EmailFolderTaskServices services,
        EmailSession session)
        : this(userEmailId, backgroundTask, services, session, imap: null)
    {
    }

    // The session accessor reads the task's Session at call time.
    internal EmailDeleteFolderTask(
        long userEmailId, 
        EmailBackgroundTask backgroundTask,
        EmailFolderTaskServices services,
        EmailSession session,
        IEmailFolderDeleteImap? imap)
        : base(EmailTaskType.DeleteFolder, userEmailId, backgroundTask, session)
    {
        ArgumentNullException.ThrowIfNull(services);
        _info = FolderPayload.DeserializeEmailFolderDeleteTaskInfo(BackgroundTask.Payload);
        _messageRepository = services.MessageRepository;
        _folderRepository = services.FolderRepository;
        _sessionProvider = services.SessionProvider;
        _clock = services.Clock;
        _logger = services.LoggerFactory.CreateLogger<EmailDeleteFolderTask>();
        _attachmentCleaner = new EmailAttachmentCleaner(services.AttachmentRepository, services.FileService);
        _imap = imap ?? new EmailFolderDeleteImap(
            sessionAccessor: () => Session, _logger, userEmailId, BackgroundTask.Id);
    }

    public override async Task ExecuteWorkItem(DateTime deadline)
    {
        var folders = await LoadTreeAsync().ConfigureAwait(false);
        
        // An empty tree means the root is no longer among the deleting folders, for example
        // because a previous round already removed every local row. The task is then complete.
        if (folders.Count == 0)
        {
            Finish();
            return;
        }

        // The failure is cleared every round, so a reason left from an earlier round cannot
        // trigger a rollback now.
        _failure = null;
        await StartMovingAsync(folders).ConfigureAwait(false);
        if (!await MoveMessagesAsync(folders, deadline).ConfigureAwait(false))
        {
            // A recoverable stop (deadline) keeps the task Running for the
            // next round. A permanent failure rolls the whole task back: the task fails
            // completely, so nothing stays half-moved.
            if (_failure != null)
            {
                await RollbackAsync(folders).ConfigureAwait(false);
                Fail(_failure);
            }
            return;
        }

        var ordered = OrderDeepestFirst(folders);
        if (!await DeleteOnImapAsync(ordered, folders, deadline).ConfigureAwait(false))
        {
            return;
        }

        await DeleteLocalAsync(ordered, folders).ConfigureAwait(false);

        if (folders.Count == 0)
        {
            Finish();
        }
    }

    private async Task<List<EmailFolder>> LoadTreeAsync()
    {
        // Collects the tree under the root folder, breadth-first, from the folders being deleted.
        var folders = await _folderRepository.GetDeletingFoldersAsync(UserEmailId).ConfigureAwait(false);
        // Folders whose parent is not in the deleting set are never reached from the root. They
        // are left out of this task.
        var childrenOf = folders.Where(x => x.ParentId != null).ToLookup(x => x.ParentId!.Value);
        var ordered = new List<EmailFolder>();
        // The queue holds at most one element, the root. If the root is missing, the tree comes
        // back empty.
        var queue = new Queue<EmailFolder>(folders.Where(x => x.Id == _info.RootFolderId));
        while (queue.Count > 0)
        {
            var folder = queue.Dequeue();
            ordered.Add(folder);
            foreach (var child in childrenOf[folder.Id])
            {
                queue.Enqueue(child);
            }
        }
        return ordered;
    }

    private async Task StartMovingAsync(IEnumerable<EmailFolder> folders)
    {
        // A task resuming after a crash finds some folders already in Moving. They stay —
        // moving already-moved messages again finds nothing and is a harmless no-op.
        foreach (var folder in folders.Where(x => x.Status == EmailFolderStatus.Deleting))
        {
            await ChangeStatusAsync(folder, EmailFolderStatus.Moving).ConfigureAwait(false);
        }
    }

    private async Task<bool> MoveMessagesAsync(IEnumerable<EmailFolder> folders, DateTime deadline)
    {
        foreach (var folder in folders.Where(x => x.Status == EmailFolderStatus.Moving))
        {
            if (!await DrainFolderAsync(folder, deadline).ConfigureAwait(false))
            {
                return false;
            }
            await ChangeStatusAsync(folder, EmailFolderStatus.MovingToArchive).ConfigureAwait(false);
        }
        return true;
    }

    // Moves / purges folder batches until the folder has no messages left. Every batch is purged
    // or moved away, so the next batch always starts from position 0 — that is what makes the
    // task resumable and lets memory be released between batches.
    private async Task<bool> DrainFolderAsync(EmailFolder folder, DateTime deadline)
    {
        using var ctx = _sessionProvider.Get(null);
        while (true)
        {
            // In purge mode no links are fetched, so every round goes straight to the local delete
            // branch.
            var batch = _info.Mode == EmailFolderDeleteMode.MoveToTrash
                ? await _messageRepository.GetFolderMessageLinksAsync(folder.Id, 0, MaxItemsPerBatch, ctx).ConfigureAwait(false)
                : new List<EmailMessageUidLink>();
            if (batch.Count > 0)
            {
                if (!await MoveBatchAsync(folder, batch, ctx).ConfigureAwait(false))
                {
                    return false;
                }
            }
            else
            {
                // In MoveToTrash mode this branch runs only when no links are left. Whatever
                // messages remain are deleted locally with their attachments.
                var messageIds = await _messageRepository.GetFolderMessageIdsAsync(folder.Id, MaxItemsPerBatch, ctx).ConfigureAwait(false);
                if (messageIds.Count == 0)
                {
                    return true;
                }
                await PurgeAsync(messageIds, ctx).ConfigureAwait(false);
            }
            // The deadline is checked only after a batch, so each call processes at least one
            // batch, even when the deadline has already passed.
            if (IsDeadlineReached(deadline))
            {
                return false;
            }
        }
    }

    // Moves one batch: IMAP MOVE into the Trash folder of every message that already has an
    // IMAP UID, then rebinds the batch to Trash locally. Messages without a UID are rebound
    // as they are; messages that got no new UID are deleted together with their attachments.
    private async Task<bool> MoveBatchAsync(EmailFolder folder, List<EmailMessageUidLink> batch, ISessionContext ctx)
    {
        var trash = await _folderRepository.GetByIdIncludingDeletingAsync(_info.TrashFolderId).ConfigureAwait(false);
        if (trash == null)
        {
            _failure = $"Trash folder {_info.TrashFolderId} not found in database";
            return false;
        }

        // Links with a UID of 0 or less are rebound to Trash keeping the UID they already have.
        var moves = batch.Where(x => x.Uid <= 0).ToList();
        var lost = new List<long>();
        var remote = batch.Where(x => x.Uid > 0).ToList();
        if (remote.Count > 0)
        {
            var result = await _imap.MoveToTrashAsync(
                EmailTaskImap.ResolveImapPath(folder), folder.UidValidity,
                EmailTaskImap.ResolveImapPath(trash),
                remote.Select(x => x.Uid).ToList()).ConfigureAwait(false);
            // A missing trash folder on the server is the only IMAP result treated as permanent. A
            // missing source folder leaves an empty map, so the batch ends up purged.
            if (result.Status == ImapFolderOpenStatus.TargetNotFound)
            {
                _failure = $"Trash folder '{EmailTaskImap.ResolveImapPath(trash)}' not found on IMAP server";
                return false;
            }
            foreach (var link in remote)
            {
                // A UID is absent from the map when the server gave no COPYUID mapping or the
                // UIDVALIDITY changed. Such messages are deleted locally so the folder can still
                // drain.
                if (result.UidMap.TryGetValue(link.Uid, out var trashUid))
                {
                    moves.Add(new EmailMessageUidLink { Id = link.Id, Uid = trashUid });
                }
                else
                {
                    lost.Add(link.Id);
                }
            }
            LogLost(folder, lost.Count, result.Status);
        }

        if (moves.Count > 0)
        {
            // The trash Version read for this batch is passed along with the move.
            await _messageRepository.MoveToFolderAsync(trash.Id, trash.Version, moves, ctx).ConfigureAwait(false);
        }
        if (lost.Count > 0)
        {
            await PurgeAsync(lost, ctx).ConfigureAwait(false);
        }
        return true;
    }

    private async Task PurgeAsync(List<long> messageIds, ISessionContext ctx)
    {
        await _attachmentCleaner.DeleteAttachmentsAsync(messageIds, ctx).ConfigureAwait(false);
        _messageRepository.Delete(messageIds);
    }

    private async Task<bool> DeleteOnImapAsync(
        IEnumerable<EmailFolder> ordered, IReadOnlyCollection<EmailFolder> folders, DateTime deadline)
    {
        // Deepest folders first, otherwise deleting the parent fails while children still exist.
        foreach (var folder in ordered.Where(x => x.Status == EmailFolderStatus.MovingToArchive))
        {
            // All() on an empty set is true, so leaf folders always qualify. Because the order is
            // deepest first, children archived earlier in this same pass let their parent qualify
            // within the same loop.
            if (folders.Where(x => x.ParentId == folder.Id).All(x => x.Status == EmailFolderStatus.Archived))
            {
                // Server-side deletion comes before the Archived status. If a crash happens
                // between the two, the next round retries the delete, and that retry treats a
                // missing folder as already deleted.
                await _imap.DeleteFolderAsync(EmailTaskImap.ResolveImapPath(folder)).ConfigureAwait(false);
                await ChangeStatusAsync(folder, EmailFolderStatus.Archived).ConfigureAwait(false);
                if (IsDeadlineReached(deadline))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private async Task DeleteLocalAsync(IEnumerable<EmailFolder> ordered, List<EmailFolder> folders)
    {
        using var ctx = _sessionProvider.Get(null);
        // Deepest first: removing a child from folders below lets its parent pass the child check
        // later in this same loop.
        foreach (var folder in ordered.Where(x => x.Status == EmailFolderStatus.Archived).ToList())
        {
            if (folders.Any(x => x.ParentId == folder.Id))
            {
                // A child folder is still present; the parent waits for it.
                continue;
            }
            // Only folders without children reach this point, so only leaves are checked for late
            // mail.
            if (await _messageRepository.HasMessagesInFolderAsync(folder.Id, ctx).ConfigureAwait(false))
            {
                // New mail arrived in the folder, which no longer matches the server.
                // Back to Moving: the next round moves these messages before removing
                // the folder, so nothing is lost.
                await ChangeStatusAsync(folder, EmailFolderStatus.Moving).ConfigureAwait(false);
                continue;
            }
            _folderRepository.Delete(folder.Id);
            folders.Remove(folder);
        }
    }

    // Restores every folder of the task to Normal (taken on a permanent failure while
    // working). Messages already moved to trash stay there.
    private async Task RollbackAsync(IEnumerable<EmailFolder> folders)
    {
        foreach (var folder in folders)
        {
            // This is a compare-and-swap against the status this task last wrote. A folder changed
            // by someone else is left as it is and only logged.
            if (!await _folderRepository.TryChangeStatusAsync(folder.Id, folder.Status, EmailFolderStatus.Normal).ConfigureAwait(false)
                && _logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning("Delete folder task {TaskId}: folder {FolderId} was not restored, status {Status} changed by another process", BackgroundTaskId, folder.Id, folder.Status);
            }
        }
    }

    private void Fail(string reason)
    {
        IsComplete = true;
        Error = reason;
        if (_logger.IsEnabled(LogLevel.Error))
        {
            _logger.LogError("Delete folder task {TaskId} failed and rolled back: root folder {FolderId}: {Reason}",
                BackgroundTaskId, _info.RootFolderId, reason);
        }
    }
    
    private async Task ChangeStatusAsync(EmailFolder folder, EmailFolderStatus newStatus)
    {
        // The status only changes if the stored status still equals the one this task last saw. A
        // mismatch throws instead of overwriting another process's change.
        if (!await _folderRepository.TryChangeStatusAsync(folder.Id, folder.Status, newStatus).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"Delete folder task {BackgroundTaskId}: folder {folder.Id} is not in status {folder.Status}");
        }
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Delete folder task {TaskId}: folder {FolderId} {From} → {To}", BackgroundTaskId, folder.Id, folder.Status, newStatus);
        }
        // The in-memory status is updated only after the store accepted the change.
        folder.Status = newStatus;
    }

    private void LogLost(EmailFolder folder, int count, ImapFolderOpenStatus status)
    {
        if (count > 0 && _logger.IsEnabled(LogLevel.Warning))
        {
            _logger.LogWarning("Delete folder task {TaskId}: {Count} messages of folder {FolderId} have no new UID ({Status}), deleted locally",
                BackgroundTaskId, count, folder.Id, status);
        }
    }

    private void Finish()
    {
        IsComplete = true;
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Delete folder task {TaskId} completed: root folder {FolderId}", BackgroundTaskId, _info.RootFolderId);
        }
    }

    /// <summary>
    /// The deadline is compared to the clock's UTC time, so callers must pass a UTC deadline.
    /// </summary>
    private bool IsDeadlineReached(DateTime deadline) => _clock.UtcNow.UtcDateTime >= deadline;

    // Sorts folders by their depth in the tree, deepest first.
    private static List<EmailFolder> OrderDeepestFirst(IReadOnlyCollection<EmailFolder> folders)
    {
        var byId = folders.ToDictionary(x => x.Id);
        return folders
            .OrderByDescending(folder =>
            {
                var depth = 0;
                var current = folder;
                // Depth counts the ancestors present in the tree. Example: root → a → b gives b a
                // depth of 2 and root a depth of 0. A parent outside the tree stops the count.
                while (current.ParentId.HasValue && byId.TryGetValue(current.ParentId.Value, out current!))
                {
                    depth++;
                }
                return depth;
            })
            .ToList();
    }
}
