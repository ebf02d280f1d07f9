/*
 * Makes sure a file held only locally has been copied to its external storage before a DLP check.
 * It reads the file record, returns false when the record is missing, and returns true at once for
 * a file that is not local. A local file is synced through the external storage factory. The
 * record is then read again, so true means the stored flag really shows the file is no longer
 * local.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Оркестрация документов: <see cref="EnsureFileSyncedAsync"/> обеспечивает синхронизацию локального файла
/// с внешним хранилищем перед DLP-проверкой.
/// </summary>
public sealed class DocumentOrchestrationService : IDocumentOrchestrationService
{
    private readonly IExternalStorageFactory _externalStorageFactory;
    private readonly IFileRepository _fileRepository;
    private readonly ILogger<DocumentOrchestrationService> _logger;

    public DocumentOrchestrationService(
        IExternalStorageFactory externalStorageFactory,
        IFileRepository fileRepository,
        ILogger<DocumentOrchestrationService> logger)
    {
        _externalStorageFactory = externalStorageFactory;
        _fileRepository = fileRepository;
        _logger = logger;
    }

    public async Task<bool> EnsureFileSyncedAsync(long fileId, long storageId, CancellationToken cancellationToken)
    {
        var file = _fileRepository.Get(fileId);
        if (file == null)
        {
            _logger.LogWarning("Файл не найден для синхронизации. FileId:{FileId};StorageId:{StorageId}",
                fileId, storageId);
            return false;
        }

        // A file not marked local needs no sync, so it is reported as ready without calling
        // external storage.
        if (!file.IsLocal)
            return true;

        var synced = await _externalStorageFactory.SyncSingleFileAsync(fileId, storageId, cancellationToken)
            .ConfigureAwait(false);
        if (!synced)
        {
            _logger.LogWarning("Файл не удалось синхронизировать перед DLP. FileId:{FileId};StorageId:{StorageId}",
                fileId, storageId);
            return false;
        }

        // The result is checked against a fresh read rather than trusted from the sync call: a
        // record that vanished or is still local gives false.
        var refreshed = _fileRepository.Get(fileId);
        return refreshed != null && !refreshed.IsLocal;
    }
}
