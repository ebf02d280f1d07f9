using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

/// <summary>
/// Recounts folder totals either for an explicit folder list or for every counted folder of one
/// mailbox.
/// </summary>
public sealed class ReconcileEmailFolderCountersHandler : IMessageHandler<ReconcileEmailFolderCountersMessage>
{
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ILogger<ReconcileEmailFolderCountersHandler> _logger;

    public ReconcileEmailFolderCountersHandler(
        IEmailFolderRepository emailFolderRepository,
        IEmailMessageRepository emailMessageRepository,
        ILogger<ReconcileEmailFolderCountersHandler> logger)
    {
        _emailFolderRepository = emailFolderRepository;
        _emailMessageRepository = emailMessageRepository;
        _logger = logger;
    }

    public void Handle(ReconcileEmailFolderCountersMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // An explicit folder list takes priority and is used as given, without the Deleted and
        // Drafts filter; EmailId is then ignored.
        if (message.FolderIds is { Count: > 0 })
        {
            _emailMessageRepository.RecalcFolderCounters(message.FolderIds);
            return;
        }

        if (message.EmailId <= 0)
        {
            return;
        }

        var folders = _emailFolderRepository.GetByEmailId(message.EmailId);
        // Deleted and Drafts folders are left out of the mailbox-wide recount.
        var folderIds = folders
            .Where(f => f.Type is not EmailFolderType.Trash and not EmailFolderType.Drafts)
            .Select(f => f.Id)
            .ToList();

        // A mailbox with only excluded folders, or none, makes no repository call.
        if (folderIds.Count == 0)
        {
            return;
        }

        _emailMessageRepository.RecalcFolderCounters(folderIds);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Reconciled folder counters for mailbox {EmailId}: {FolderCount} folders",
                message.EmailId,
                folderIds.Count);
        }
    }
}
