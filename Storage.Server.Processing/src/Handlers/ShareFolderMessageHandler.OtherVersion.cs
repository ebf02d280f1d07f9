/*
 * Handles a folder-share message by passing its request to the same document service ShareEntity
 * call that the file handler uses, with no other steps.
 */
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// shareFolder
/// </summary>
public sealed class ShareFolderMessageHandler(
    ILoggerFactory logger,
    ISettings settings,
    IBusManager busManager,
    IDocumentService documentService
    )
    : Bsa.Msa.Common.Services.MessageHandling.IMessageHandler<ShareFolderMessage>
{
    /// <summary>
    /// A null logger factory makes construction throw.
    /// </summary>
    private readonly ILogger _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).CreateLogger("default");

    /// <summary>
    /// shareFolder
    /// </summary>
    /// <param name="message">Параметры сообщения</param>
    public void Handle(ShareFolderMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Exceptions from ShareEntity are not caught here and go up to the message-handling
        // caller.
        documentService.ShareEntity(message.Request);
    }
}
