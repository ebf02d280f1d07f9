/*
 * Handles a file-share message by passing its request directly to the document service's
 * ShareEntity, which does the sharing; nothing here logs, reads settings, uses the bus or builds
 * email.
 */
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// shareFile
/// </summary>
public sealed class ShareFileMessageHandler(
    ILoggerFactory logger,
    ISettings settings,
    IBusManager busManager,
    IDocumentService documentService,
    IEmailBuilder emailBuilder,
    IUserRepository userRepository
    )
    : Bsa.Msa.Common.Services.MessageHandling.IMessageHandler<ShareFileMessage>
{
    /// <summary>
    /// Building the logger throws ArgumentNullException at construction when no logger factory is
    /// supplied.
    /// </summary>
    private readonly ILogger _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).CreateLogger("default");

    /// <summary>
    /// shareFile
    /// </summary>
    /// <param name="message">Параметры сообщения</param>
    public void Handle(ShareFileMessage message)
    {
        // A null message throws before any sharing is attempted.
        ArgumentNullException.ThrowIfNull(message);
        documentService.ShareEntity(message.Request);
    }
}
