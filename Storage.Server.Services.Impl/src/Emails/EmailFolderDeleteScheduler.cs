/*
 * Registers tasks that delete a folder together with all its descendants in one mailbox. It works
 * from one load of the mailbox's folder rows per call, builds the subtree id list from their
 * parent links, and hands it with a task description to the registration service.
 * ScheduleUserDelete picks the mode by whether the folder already sits under the mailbox's Trash
 * folder. ScheduleHardDelete reduces the requested ids to top-most roots and registers one
 * hard-delete task per root. The asynchronous registration is waited on synchronously.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Ставит задачу на удаление иерархии папок. Сам IMAP не трогает.
/// </summary>
public sealed class EmailFolderDeleteScheduler
{
    private readonly IEmailTasksRegistrationService _registrationService;

    private readonly IEmailFolderRepository _folderRepository;

    private readonly EmailFolderDeleteOptions _options;

    private readonly ILogger<EmailFolderDeleteScheduler> _logger;

    public EmailFolderDeleteScheduler(
        IEmailTasksRegistrationService registrationService,
        IEmailFolderRepository folderRepository,
        EmailFolderDeleteOptions options,
        ILogger<EmailFolderDeleteScheduler> logger)
    {
        _registrationService = registrationService;
        _folderRepository = folderRepository;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Nothing in this class reads this flag; callers decide whether to use the scheduler.
    /// </summary>
    public bool IsEnabled => _options.Background;

    public void ScheduleUserDelete(EmailFolder folder, ISessionContext session)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // The same snapshot serves the Trash lookup, the ancestry walk and the subtree collection.
        var folders = _folderRepository.GetByEmailId(folder.UserEmailId, session);
        var trash = folders.FirstOrDefault(x => x.Type == EmailFolderType.Trash);
        // A mailbox without a Trash folder fails with NotFound and no task is registered.
        if (trash is null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"trash folder of email {folder.UserEmailId} not found");
        }

        // A folder anywhere below Trash gets HardOnly; any other folder gets BackgroundOnly. Trash
        // itself counts as outside, because IsInside starts from the parent.
        var mode = IsInside(folder, trash.Id, folders)
            ? EmailFolderDeleteMode.HardOnly
            : EmailFolderDeleteMode.BackgroundOnly;

        Register(folder.UserEmailId, folder.Id, trash.Id, mode, folders);
    }

    /// <summary>
    /// Ids that are not folders of this mailbox are ignored, and duplicate ids collapse in the hash
    /// set.
    /// </summary>
    public void ScheduleHardDelete(long userEmailId, IReadOnlyCollection<long> folderIds, ISessionContext session)
    {
        ArgumentNullException.ThrowIfNull(folderIds);

        var folders = _folderRepository.GetByEmailId(userEmailId, session);
        var requested = folderIds.ToHashSet();

        var roots = folders
            .Where(x =>
            {
                if (!requested.Contains(x.Id))
                {
                    return false;
                }

                // With requested {5, 7} where folder 7's parent is 5, only 5 is a root, and 7 is
                // deleted through 5's subtree.
                return !x.ParentId.HasValue || !requested.Contains(x.ParentId.Value);
            })
            .ToList();

        foreach (var root in roots)
        {
            // Hard deletes pass 0 as the trash id.
            Register(userEmailId, root.Id, 0, EmailFolderDeleteMode.HardOnly, folders);
        }
    }

    private void Register(
        long userEmailId,
        long rootId,
        long trashId,
        EmailFolderDeleteMode mode,
        IReadOnlyCollection<EmailFolder> folders)
    {
        var taskInfo = new EmailFolderDeleteTaskInfo
        {
            UserEmailId = userEmailId,
            RootFolderId = rootId,
            TrashFolderId = trashId,
            Mode = mode
        };

        var subtree = CollectSubtree(rootId, folders);

        // This blocks the calling thread until registration finishes and cannot be cancelled. A
        // null task id is logged as "already deleting".
        var taskId = _registrationService
            .RegisterFolderDeleteTaskAsync(taskInfo, subtree, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Folder {RootId} of mailbox {UserEmailId} ({Count} folders, {Mode}): {Result}",
                rootId,
                userEmailId,
                subtree.Count,
                mode,
                taskId.HasValue ? $"delete task {taskId} registered" : "already deleting");
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. The root always comes first, even if it is missing
    /// from folders.
    /// </summary>
    private static List<long> CollectSubtree(long rootId, IReadOnlyCollection<EmailFolder> folders)
    {
        // Ids with no children give an empty group from the lookup, so the loop needs no existence
        // check.
        var children = folders
            .Where(x => x.ParentId.HasValue)
            .ToLookup(x => x.ParentId!.Value, x => x.Id);

        var result = new List<long>();
        var stack = new Stack<long>();
        stack.Push(rootId);

        while (stack.Count > 0)
        {
            var id = stack.Pop();
            result.Add(id);
            foreach (var child in children[id])
            {
                stack.Push(child);
            }
        }

        return result;
    }

    private static bool IsInside(
        EmailFolder folder,
        long ancestorId,
        IReadOnlyCollection<EmailFolder> folders)
    {
        // ToDictionary throws if two folders share an Id.
        var index = folders.ToDictionary(x => x.Id);
        var parent = folder.ParentId;
        var hops = 0;
        // The hop limit equals the number of folders, so a cycle in parent links ends the walk
        // with false instead of looping forever.
        while (parent is not null && hops < index.Count)
        {
            if (parent.Value == ancestorId)
            {
                return true;
            }

            // A parent id missing from the snapshot ends the walk.
            parent = index.TryGetValue(parent.Value, out var node) ? node.ParentId : null;
            hops++;
        }

        return false;
    }
}
