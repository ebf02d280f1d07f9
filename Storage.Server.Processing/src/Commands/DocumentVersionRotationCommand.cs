/*
 * Rotates document versions in batches and purges old version requests. Execute always deletes
 * requests older than the retention window first. Then, only when IsCleanupAllowed returns true,
 * it pages through documents with history and asks the rotation service to rotate each one. Both
 * loops use the same batch size and repeat until a page comes back short. A failure on one
 * document is logged and counted without stopping the run.
 */
using System;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Commands;

/// <summary>
/// Плановая ротация версий документа по сроку хранения
/// (<see cref="IDocumentVersionRepository.IsCleanupAllowed"/>), включая очистку
/// устаревших запросов версий.
/// </summary>
public sealed class DocumentVersionRotationCommand : ICommand
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentVersionRepository _versionRepository;
    private readonly IDocumentVersionRotationService _rotationService;
    private readonly ILogger<DocumentVersionRotationCommand> _logger;

    /// <summary>
    /// Page size for both loops, at least 1 even when the setting is zero or negative; the default
    /// is 500.
    /// </summary>
    private readonly int _batchSize;
    /// <summary>
    /// Age after which a version request is deleted, at least one day; the default is 7 days.
    /// </summary>
    private readonly TimeSpan _requestRetention;

    private const string BatchSizeParamName = "batchSize";
    private const string RequestRetentionDaysParamName = "requestRetentionDays";

    public DocumentVersionRotationCommand(ISettings settings, IDocumentRepository documentRepository,
        IDocumentVersionRepository versionRepository, IDocumentVersionRotationService rotationService,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));
        ArgumentNullException.ThrowIfNull(loggerFactory, nameof(loggerFactory));

        _documentRepository = documentRepository;
        _versionRepository = versionRepository;
        _rotationService = rotationService;
        _logger = loggerFactory.CreateLogger<DocumentVersionRotationCommand>();

        _batchSize = Math.Max(1, MessageHandlerSettingsHelper.GetAttIntValue(settings, BatchSizeParamName, 500));
        _requestRetention = TimeSpan.FromDays(Math.Max(1,
            MessageHandlerSettingsHelper.GetAttIntValue(settings, RequestRetentionDaysParamName, 7)));
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        // Очистка устаревших запросов выполняется всегда и не зависит от срока.
        DeleteExpiredRequests();

        // Сами версии удаляются только после регламентного срока.
        if (!_versionRepository.IsCleanupAllowed())
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Плановая ротация версий запрещена до выполнения регламента");
            }

            return;
        }

        RotateAll();
    }

    private void DeleteExpiredRequests()
    {
        // Cutoff is the current UTC time minus the retention; with the default that means seven
        // days before the run.
        var expiredBefore = DateTime.UtcNow - _requestRetention;
        var totalDeleted = 0;
        int deleted;
        // The loop repeats while a full batch was deleted. With a batch of 500 and 1120 old
        // requests, the calls return 500, 500 and 120, for a total of 1120. With exactly 1000, a
        // third call returns 0 and ends the loop.
        do
        {
            deleted = _versionRepository.DeleteExpiredRequests(expiredBefore, _batchSize);
            totalDeleted += deleted;
        } while (deleted == _batchSize);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Удалено устаревших запросов версий: {Count}", totalDeleted);
        }
    }

    private void RotateAll()
    {
        // Cursor for keyset paging: each request asks for ids after the last id of the previous
        // page.
        long afterId = 0;
        var documents = 0;
        var deletedVersions = 0;
        var failed = 0;

        while (true)
        {
            var ids = _documentRepository.GetDocumentIdsWithHistory(afterId, _batchSize);
            foreach (var documentId in ids)
            {
                try
                {
                    // Rotate returns a count that is summed into deletedVersions.
                    deletedVersions += _rotationService.Rotate(documentId);
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogError(ex, "Ошибка ротации версий. DocumentId={DocumentId}", documentId);
                }
            }

            // Counts every id on the page, including ids whose rotation failed.
            documents += ids.Count;
            // A short page ends the loop; when the total is an exact multiple of the batch size,
            // one more query returns an empty page and stops it.
            if (ids.Count < _batchSize)
            {
                break;
            }

            afterId = ids[^1];
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Плановая ротация версий завершена. Documents={Documents}; DeletedVersions={DeletedVersions}; Failed={Failed}",
                documents, deletedVersions, failed);
        }
    }
}
