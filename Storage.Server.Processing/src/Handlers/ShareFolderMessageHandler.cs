/*
 * Handles a folder share message the same way as file shares: after a null check, the request goes
 * unchanged to the document service's ShareEntity. The constructor keeps a "default"-category
 * logger, the bus manager and the document service. It accepts settings without storing them.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Bsa.Msa.Common.Settings;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers
{
    /// <inheritdoc />
    public sealed class ShareFolderMessageHandler : IMessageHandler<ShareFolderMessage>
    {
        private readonly ILogger _logger;
        private readonly IBusManager _busManager;
        private readonly IDocumentService _documentService;

        /// <inheritdoc />
        public ShareFolderMessageHandler(
            ILoggerFactory logger,
            ISettings settings,
            IBusManager busManager,
            IDocumentService documentService)
        {
            // A null logger factory throws here, before any field is set.
            ArgumentNullException.ThrowIfNull(logger, $"{nameof(logger)}");

            _logger = logger.CreateLogger("default");
            _busManager = busManager;
            _documentService = documentService;
        }

        /// <inheritdoc />
        public void Handle(ShareFolderMessage message)
        {
            // Only the message itself is null-checked. Its Request is handed over as is.
            ArgumentNullException.ThrowIfNull(message, $"{nameof(message)}");
            _documentService.ShareEntity(message.Request);
        }
    }
}
