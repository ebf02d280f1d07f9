/*
 * Makes sure a file is held in external storage rather than only locally. It looks the file up,
 * returns false if it is missing and true if it is already non-local. Otherwise it asks the
 * external storage factory to sync it, then reads the record again to confirm the change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Оркестратор документов
/// </summary>
public sealed class DocumentOrchestrationService : IDocumentOrchestrationService
{
	/// <summary>
	/// Фабрика внешних хранилищ
	/// </summary>
	private readonly IExternalStorageFactory _externalStorageFactory;

	/// <summary>
	/// Репозиторий файлов
	/// </summary>
	private readonly IFileRepository _fileRepository;

	/// <summary>
	/// Логгер
	/// </summary>
	private readonly ILogger<DocumentOrchestrationService> _logger;

	/// <summary>
	/// Конструктор
	/// </summary>
	/// <param name="externalStorageFactory">Фабрика внешних хранилищ</param>
	/// <param name="fileRepository">Репозиторий файлов</param>
	/// <param name="logger">Логгер</param>
	public DocumentOrchestrationService(
		IExternalStorageFactory externalStorageFactory,
		IFileRepository fileRepository,
		ILogger<DocumentOrchestrationService> logger)
	{
		_externalStorageFactory = externalStorageFactory;
		_fileRepository = fileRepository;
		_logger = logger;
	}

	/// <inheritdoc />
	public async Task<bool> EnsureFileSyncedAsync(long fileId, long storageId, CancellationToken cancellationToken)
	{
		// A missing record is logged and reported as false rather than thrown, so callers must
		// check the result.
		var file = _fileRepository.Get(fileId);
		if (file == null)
		{
			_logger.LogWarning("Файл не найден для синхронизации. FileId:{FileId};StorageId:{StorageId}", fileId, storageId);
			return false;
		}

		// A non-local file counts as already synced, and no storage call is made.
		if (!file.IsLocal)
			return true;

		var synced = await _externalStorageFactory.SyncSingleFileAsync(fileId, storageId, cancellationToken).ConfigureAwait(false);
		if (!synced)
		{
			_logger.LogWarning("Файл не удалось синхронизировать перед DLP. FileId:{FileId};StorageId:{StorageId}", fileId, storageId);
			return false;
		}

		// The sync reports only a flag, so the record is read again. A record that was deleted or
		// is still local after a reported success yields false.
		var syncedFile = _fileRepository.Get(fileId);
		return syncedFile != null && !syncedFile.IsLocal;
	}
}
