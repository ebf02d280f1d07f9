/*
 * Queues a folder refresh for every active user mailbox. First it expires pending revoke requests
 * through the email fetch service and publishes the configured queue name on the bus. Then it
 * loads the short list of active emails and publishes one RefreshEmailFoldersMessage per mailbox.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Commands;

/// <summary>
/// Команда обновления адресов папок для ящиков (IMAP)
/// </summary>
public sealed class RefreshImapFoldersCommand : ICommand
{
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;
    private readonly string _queueName;
    private readonly IEmailFetchService _emailFetchService;

    public RefreshImapFoldersCommand(ISettings settings, IUserEmailRepository userEmailRepository,
        ISingleRmqBus singleRmqBus, ILoggerFactory factory, IEmailFetchService emailFetchService)
    {
        _emailFetchService = emailFetchService;
        // The queue name comes from the purge attribute of the command settings and defaults to
        // Refresh.Email.Imap.Folders.
        _queueName = MessageHandlerSettingsHelper.GetAttStrValue(settings, "purge", "Refresh.Email.Imap.Folders");
        _logger = factory.CreateLogger<RefreshImapFoldersCommand>();
        _userEmailRepository = userEmailRepository;
        _singleRmqBus = singleRmqBus;
    }

    #region ICommand metods

    public void Dispose()
    {
    }

    public void Execute()
    {
        // A failure here is only logged, so the mailbox refresh below still runs.
        try
        {
            _emailFetchService.ExpireRevokeRequests();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Expire revoke requests failed: {Message}", e.Message);
        }

        // An empty or missing setting skips this publish. Otherwise the name itself is sent as a
        // string message.
        if (!string.IsNullOrEmpty(_queueName))
        {
            _singleRmqBus.Publish<string>(_queueName);
        }
        List<UserEmail> emails = _userEmailRepository.GetShortActiveEmails();
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start refresh imap command ({ActiveEmailsCount} emails)", emails.Count);
        }

        foreach (var e in emails)
        {
            // Each message carries the mailbox id and address, plus a User built from the owner's
            // id and that same address.
            _singleRmqBus.Publish(new RefreshEmailFoldersMessage
            {
                User = new User { Id = e.UserId, Email = e.Email },
                EmailId = e.Id,
                EmailAddress = e.Email
            });
        }
    }

    #endregion
}
