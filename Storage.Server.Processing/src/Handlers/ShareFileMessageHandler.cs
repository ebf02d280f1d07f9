/*
 * Handles a file share message by passing its request to the document service's ShareEntity, which
 * performs the sharing itself. The constructor builds a logger under the "default" category and
 * stores the bus manager, document service, email builder and user repository. The settings
 * argument is accepted but not stored in any field.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Files;
using Bsa.Msa.Common.Settings;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers
{
    /// <inheritdoc />
    public sealed class ShareFileMessageHandler : IMessageHandler<ShareFileMessage>
    {
        private readonly ILogger _logger;

        private readonly IBusManager _busManager;
        private readonly IDocumentService _documentService;
        private readonly IEmailBuilder _emailBuilder;
        private readonly IUserRepository _userRepository;

        /// <inheritdoc />
        public ShareFileMessageHandler(
            ILoggerFactory logger,
            ISettings settings,
            IBusManager busManager,
            IDocumentService documentService,
            IEmailBuilder emailBuilder,
            IUserRepository userRepository)
        {
            // Only the logger factory is checked for null, because CreateLogger is called on it
            // right away. The other dependencies are stored as given.
            ArgumentNullException.ThrowIfNull(logger, $"{nameof(logger)}");

            _logger = logger.CreateLogger("default");
            _busManager = busManager;
            _documentService = documentService;
            _emailBuilder = emailBuilder;
            _userRepository = userRepository;
        }

        /// <inheritdoc />
        public void Handle(ShareFileMessage message)
        {
            // A null message throws ArgumentNullException. The request inside it is passed on
            // without any checks.
            ArgumentNullException.ThrowIfNull(message, $"{nameof(message)}");
            _documentService.ShareEntity(message.Request);
        }
    }
}
