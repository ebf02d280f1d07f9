/*
 * Decides whether a file may be downloaded, and throws an ApiException with a specific status code
 * when it may not. If a file is local and has a storage id, it first asks the document
 * orchestration service to sync it and reloads the entity when a sync ran; a file that is still
 * local is rejected. For the Disk module only, it then consults DLP. An active scan or a denying
 * decision blocks the download. When a scan is needed and no download snapshot exists, it enqueues
 * a scan, publishes a start message and rejects the request until the scan ends. A normal return
 * means the download may go ahead.
 */
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Documents.Entities;
using System.Threading;

namespace Storage.Server.Services.Impl.Files;

public class FileDownloadOrchestrationService : IFileDownloadOrchestrationService
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileDlpProcessingService _fileDlpProcessingService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentOrchestrationService _documentOrchestrationService;
    private readonly IDirectoryService _directoryService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger<FileDownloadOrchestrationService> _logger;

    public FileDownloadOrchestrationService(
        IFileRepository fileRepository,
        IFileDlpProcessingService fileDlpProcessingService,
        IDocumentRepository documentRepository,
        IDocumentOrchestrationService documentOrchestrationService,
        IDirectoryService directoryService,
        ISingleRmqBus singleRmqBus,
        ILogger<FileDownloadOrchestrationService> logger)
    {
        _fileRepository = fileRepository;
        _fileDlpProcessingService = fileDlpProcessingService;
        _documentRepository = documentRepository;
        _documentOrchestrationService = documentOrchestrationService;
        _directoryService = directoryService;
        _singleRmqBus = singleRmqBus;
        _logger = logger;
    }

    public async Task EnsureFileDownloadAllowedAsync(FileEntity fileInfo, User currentUser, CancellationToken cancellationToken)
    {
        // Without a DLP service or a file, every check is skipped, including the local-file check.
        if (_fileDlpProcessingService == null || fileInfo == null)
        {
            return;
        }

        // A null user or context gives a null module, which fails the Disk test below, so DLP
        // checks never run without a user.
        var module = currentUser?.ApiContext?.Module;

        if (fileInfo.IsLocal && fileInfo.StorageId.HasValue && _documentOrchestrationService != null)
        {
            var syncExecuted = await _documentOrchestrationService
                .EnsureFileSyncedAsync(fileInfo.Id, fileInfo.StorageId.Value, cancellationToken)
                .ConfigureAwait(false);

            if (syncExecuted)
            {
                // Reloads so that IsLocal reflects the sync; if the repository returns null, the
                // old entity is kept and the local check below still rejects it.
                fileInfo = _fileRepository.Get(fileInfo.Id) ?? fileInfo;
            }
        }

        if (fileInfo.IsLocal)
        {
            _logger?.LogWarning("File {FileId} is still local after sync attempt.", fileInfo.Id);
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                (int)ApiStatusCode.FileLocal,
                "Файл ещё не подготовлен к скачиванию, повторите попытку позже.");
        }

        // Only Disk downloads go through DLP; other modules may download as soon as the file is no
        // longer local.
        if (module != Modules.Disk)
        {
            return;
        }

        var documentId = _documentRepository?.GetDocumentIdByFileId(fileInfo.Id);
        // Prefers the customer of the file's directory and falls back to the user's; currentUser
        // is non-null here because the module came from it.
        var customerId = ResolveCustomerId(fileInfo.DirectoryId)
                         ?? currentUser.CustomerId;

        var scanResult = _fileDlpProcessingService.CheckNeedScan(fileInfo.Id, customerId, DlpScanActions.Download, documentId);
        var accessDecision = _fileDlpProcessingService.GetAccessDecision(fileInfo.Id, customerId, DlpScanActions.Download, documentId);
        var hasDownloadSnapshot = _fileDlpProcessingService.GetByFileAndAction(fileInfo.Id, DlpScanActions.Download, documentId)?.Count > 0;
        // A scan counts as needed only when NeedScan is set and an applicable profile exists.
        var needDownloadScan = scanResult != null && scanResult.NeedScan && scanResult.HasApplicableProfile;

        // Checked before the deny decision, so a file that is still being scanned reports
        // FileScanInProgress even if a denial is also present.
        if (accessDecision?.HasActiveScan == true)
        {
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                (int)ApiStatusCode.FileScanInProgress,
                accessDecision.Message ?? "Идёт DLP/AV-проверка файла, дождитесь завершения проверки и повторите попытку скачивания.");
        }

        if (accessDecision != null && !accessDecision.IsAllowed)
        {
            _logger?.LogWarning("Access to download file {FileId} was denied by DLP.", fileInfo.Id);
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                (int)ApiStatusCode.FileDlpDenied,
                accessDecision.Message ?? "Доступ к скачиванию файла запрещён политикой безопасности.");
        }

        // An existing download snapshot means a scan result is already recorded, so a new scan is
        // scheduled only when none exists; the client is expected to retry after the scan.
        if (needDownloadScan && !hasDownloadSnapshot)
        {
            ScheduleDownloadScan(fileInfo, documentId, customerId, scanResult, currentUser);

            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                (int)ApiStatusCode.FileScanInProgress,
                "Идёт DLP/AV-проверка файла, дождитесь завершения проверки и повторите попытку скачивания.");
        }
    }

    /// <summary>
    /// Enqueues a DLP download scan and announces it on the bus; the scan result is recomputed only
    /// when null, and nothing happens unless ShouldEnqueue is true.
    /// </summary>
    private void ScheduleDownloadScan(
        FileEntity fileInfo,
        long? documentId,
        long? customerId,
        FileDlpScanCheckResult scanResult,
        User initiator)
    {
        if (_fileDlpProcessingService == null || fileInfo == null)
        {
            return;
        }

        scanResult ??= _fileDlpProcessingService.CheckNeedScan(fileInfo.Id, customerId, DlpScanActions.Download, documentId);
        if (scanResult?.ShouldEnqueue != true)
        {
            return;
        }

        _fileDlpProcessingService.Enqueue(
            fileInfo.Id,
            customerId,
            DlpScanActions.Download,
            documentId,
            initiator?.Id);

        // Without a bus, the scan stays enqueued but no start message is sent.
        if (_singleRmqBus == null)
        {
            return;
        }

        // SkipEnqueue is set because the scan was already enqueued just above.
        _singleRmqBus.Publish(new FileDlpProcessingStartMessage
        {
            FileId = fileInfo.Id,
            DocumentId = documentId,
            DirectoryId = fileInfo.DirectoryId > 0 ? fileInfo.DirectoryId : null,
            CustomerId = customerId,
            Action = DlpScanActions.Download,
            SkipEnqueue = true,
            InitiatorUserId = initiator?.Id
        });
    }

    /// <summary>
    /// Returns null for a missing or non-positive id, or when the lookup throws; the error is
    /// logged and swallowed so the caller falls back to the user's customer.
    /// </summary>
    private long? ResolveCustomerId(long? directoryId)
    {
        if (!directoryId.HasValue || directoryId.Value <= 0)
        {
            return null;
        }

        try
        {
            return _directoryService.GetDirectory(directoryId.Value)?.CustomerId;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Не удалось определить клиента для директории {DirectoryId}.", directoryId);
            return null;
        }
    }
}
