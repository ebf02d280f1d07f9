/*
 * Turns a folder refresh request into mailbox fetch tasks. Handle collects the requested folder
 * ids, maps each known folder to its mailbox, and decides for each mailbox whether folder sync is
 * also needed. With no folder ids it falls back to the requesting user's mailboxes through
 * RequestInboxForUser. Request queues the actual tasks through the email tasks service.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

public sealed class RefreshEmailFolderItemsMessageHandler : IMessageHandler<RefreshEmailFolderItemsMessage>
{
    private readonly IEmailTasksService _emailTasksService;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly ILogger _logger;

    public RefreshEmailFolderItemsMessageHandler(
        IEmailTasksService emailTasksService,
        IEmailFolderRepository emailFolderRepository,
        IUserEmailRepository userEmailRepository,
        ILoggerFactory loggerFactory)
    {
        _emailTasksService = emailTasksService;
        _emailFolderRepository = emailFolderRepository;
        _userEmailRepository = userEmailRepository;
        _logger = loggerFactory.CreateLogger<RefreshEmailFolderItemsMessageHandler>();
    }

    public void Handle(RefreshEmailFolderItemsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A request without a body is ignored and nothing is logged.
        var request = message.Request;
        if (request is null)
        {
            return;
        }

        // FolderIds and the single FolderId are merged into one list.
        var folderIds = new List<long>();
        if (request.FolderIds is not null)
        {
            folderIds.AddRange(request.FolderIds);
        }

        if (request.FolderId is { } requestFolderId)
        {
            folderIds.Add(requestFolderId);
        }

        if (folderIds.Count == 0)
        {
            // With no folder ids, each of the user's mailboxes gets an inbox fetch only. A missing
            // user is passed as 0, which RequestInboxForUser rejects with a warning.
            RequestInboxForUser(request.User?.Id ?? 0);
            return;
        }

        // Maps each mailbox id to whether folder sync is needed. The flag is ORed over all of that
        // mailbox's requested folders. For example, an Inbox and a folder of another type in
        // mailbox 9 give 9 → true, while the Inbox alone gives false.
        var mailboxesToSync = new Dictionary<long, bool>();
        foreach (var folderId in folderIds.Distinct())
        {
            var folder = _emailFolderRepository.GetById(folderId);
            // Unknown folders and folders without a mailbox id are dropped. If none remain, the
            // request is logged and ignored.
            if (folder is null || folder.UserEmailId <= 0)
            {
                continue;
            }

            var syncFolders = folder.Type != Storage.Server.Contracts.Entities.Email.EmailFolderType.Inbox;
            mailboxesToSync[folder.UserEmailId] = mailboxesToSync.TryGetValue(folder.UserEmailId, out var existing)
                ? existing || syncFolders
                : syncFolders;
        }

        if (mailboxesToSync.Count == 0)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "RabbitMQ folder refresh ignored: no mailbox folders among [{FolderIds}], userId={UserId}",
                    string.Join(",", folderIds),
                    request.User?.Id);
            }
            return;
        }

        foreach (var (userEmailId, syncFolders) in mailboxesToSync)
        {
            // The full folder id list is passed only for logging. Each mailbox gets one request,
            // however many of its folders were named.
            Request(userEmailId, syncFolders, folderIds);
        }
    }

    private void RequestInboxForUser(long userId)
    {
        if (userId <= 0)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning("RabbitMQ folder refresh ignored: neither folder nor user specified");
            }
            return;
        }

        foreach (var email in _userEmailRepository.GetByUserId(userId))
        {
            Request(email.Id, false);
        }
    }

    private void Request(long userEmailId, bool syncFolders, List<long>? folderIds = null)
    {
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Request mailbox refresh from folder view: {UserEmailId}, folders=[{FolderIds}], syncFolders={SyncFolders}",
                userEmailId,
                folderIds is null ? string.Empty : string.Join(",", folderIds),
                syncFolders);
        }

        // The inbox fetch is always requested. Folder sync is added after it only when the flag is
        // set.
        _emailTasksService.RequestFetchInbox(userEmailId);
        if (syncFolders)
        {
            _emailTasksService.RequestSyncFolders(userEmailId);
        }
    }
}
