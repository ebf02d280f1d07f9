/*
 * Trims a document's stored versions on request, but only while the version repository reports
 * that cleanup is allowed. Otherwise Handle returns normally, with at most a debug log entry.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

public sealed class RotateDocumentVersionsMessageHandler : IMessageHandler<RotateDocumentVersionsMessage>
{
    private readonly IDocumentVersionRepository _versionRepository;
    private readonly IDocumentVersionRotationService _rotationService;
    private readonly ILogger<RotateDocumentVersionsMessageHandler> _logger;

    public RotateDocumentVersionsMessageHandler(
        IDocumentVersionRepository versionRepository,
        IDocumentVersionRotationService rotationService,
        ILogger<RotateDocumentVersionsMessageHandler> logger)
    {
        _versionRepository = versionRepository;
        _rotationService = rotationService;
        _logger = logger;
    }

    public void Handle(RotateDocumentVersionsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Если очистка версий запрещена,
        // сообщение просто отбрасывается без обработки.
        if (!_versionRepository.IsCleanupAllowed())
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Очистка версий выключена. DocumentId={DocumentId}", message.DocumentId);
            }

            return;
        }

        // The rules for which versions are kept live in the rotation service; this handler passes
        // only the document id.
        _rotationService.Rotate(message.DocumentId);
    }
}
