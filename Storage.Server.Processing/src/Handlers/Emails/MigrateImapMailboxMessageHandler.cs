/*
 * Logs the correlation id of one queued mailbox migration request, passes the whole message to the
 * migration service, and logs again once that call returns. If the service throws, the exception
 * leaves Handle and the second log entry is not written.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

public sealed class MigrateImapMailboxMessageHandler : IMessageHandler<MigrateImapMailboxMessage>
{
    private readonly IEmailMigrationService _emailMigrationService;
    private readonly ILogger _logger;

    public MigrateImapMailboxMessageHandler(
        IEmailMigrationService emailMigrationService,
        ILoggerFactory loggerFactory)
    {
        _emailMigrationService = emailMigrationService;
        _logger = loggerFactory.CreateLogger<MigrateImapMailboxMessageHandler>();
    }

    public void Handle(MigrateImapMailboxMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _logger.LogInformation("Handle migration message {CorrelationId}", message.CorrelationId);
        _emailMigrationService.Migrate(message);
        _logger.LogInformation("Migration message {CorrelationId} processed", message.CorrelationId);
    }
}
