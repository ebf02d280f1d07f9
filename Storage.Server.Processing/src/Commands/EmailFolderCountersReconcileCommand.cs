/*
 * Fans out mailbox counter reconciliation: reads the short list of active emails and publishes one
 * ReconcileEmailFolderCountersMessage per mailbox id, leaving the work itself to message handlers.
 * With no active emails, only the start line is logged and nothing is published.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Processing.Commands;

public sealed class EmailFolderCountersReconcileCommand : ICommand
{
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;

    public EmailFolderCountersReconcileCommand(IUserEmailRepository userEmailRepository, ISingleRmqBus singleRmqBus,
        ILoggerFactory factory)
    {
        _userEmailRepository = userEmailRepository;
        _singleRmqBus = singleRmqBus;
        _logger = factory.CreateLogger<EmailFolderCountersReconcileCommand>();
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var emails = _userEmailRepository.GetShortActiveEmails();

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start EmailFolderCounters reconcile ({ActiveEmailsCount} mailboxes)", emails.Count);
        }

        // Messages are published one at a time; an exception from Publish ends the loop and leaves
        // later mailboxes unsent in this run.
        foreach (var email in emails)
        {
            _singleRmqBus.Publish(new ReconcileEmailFolderCountersMessage
            {
                EmailId = email.Id
            });
        }
    }
}
