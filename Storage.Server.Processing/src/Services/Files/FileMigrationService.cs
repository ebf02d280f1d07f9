/*
 * Moves one stored file to another storage by copying it, checking the copy against a SHA-256 of
 * the source and then switching the database record through TryCompleteMigration. The optional
 * task id and lease token are passed along to that call. MigrateFileInternal picks CopyFolder for
 * files that have a DirectoryId and CopyFile otherwise. Each copy routine records what it wrote in
 * a shared MigrationCopyState, so the finally block can delete a copy that the record does not
 * point to. Exceptions become a false result and a short reason from DescribeFailure.
 * MigrateFilesBatch creates a task per file, stores the serialized message in it and publishes
 * that message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileStorage.Core.Helpers;
using System.Security.Cryptography;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services.Files;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.Files;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Processing.Services.Files
{
    /// <summary>
    /// Сервис для миграции файлов между хранилищами
    /// </summary>
    public sealed class FileMigrationService : IFileMigrationService
    {
        private readonly IBusManager _busManager;
        private readonly ITaskRepository _taskRepository;
        private readonly IFileRepository _fileRepository;
        private readonly IMigratedFilesRepository _migratedFilesRepository;
        private readonly IExternalStorageFactory _externalStorageFactory;
        private readonly IFileLocalStorageFactory _fileLocalStorageFactory;
        private readonly IStorageConfigurationService _storageConfigurationService;
        private readonly IFileService _fileService;
        private readonly IStorageEncryptionPolicy _encryptionPolicy;
        private readonly ILogger<FileMigrationService> _logger;

        /// <summary>
        /// loggerFactory is dereferenced here, so a null factory throws at construction. The other
        /// dependencies are stored as given.
        /// </summary>
        public FileMigrationService(
            IBusManager busManager,
            ITaskRepository taskRepository,
            IFileRepository fileRepository,
            IMigratedFilesRepository migratedFilesRepository,
            IExternalStorageFactory externalStorageFactory,
            IFileLocalStorageFactory fileLocalStorageFactory,
            IFileService fileService,
            IStorageConfigurationService storageConfigurationService,
            ILoggerFactory loggerFactory,
            IStorageEncryptionPolicy encryptionPolicy)
        {
            _busManager = busManager;
            _taskRepository = taskRepository;
            _fileRepository = fileRepository;
            _migratedFilesRepository = migratedFilesRepository;
            _externalStorageFactory = externalStorageFactory;
            _fileLocalStorageFactory = fileLocalStorageFactory;
            _fileService = fileService;
            _storageConfigurationService = storageConfigurationService;
            _logger = loggerFactory.CreateLogger<FileMigrationService>();
            _encryptionPolicy = encryptionPolicy;
        }

        /// <summary>
        /// Convenience overload: it discards the failure reason and runs without a task id or lease
        /// token.
        /// </summary>
        public Boolean MigrateFile(
            Int64 fileId,
            Int64 targetStorageId)
            => MigrateFile(fileId, targetStorageId, out _);

        /// <summary>
        /// Passes null for both the task id and the lease token, so the record switch is not tied
        /// to any migration task.
        /// </summary>
        public Boolean MigrateFile(Int64 fileId, Int64 targetStorageId, out string? failureReason)
            => MigrateFileInternal(fileId, targetStorageId, null, null, out failureReason);

        /// <summary>
        /// Task-bound overload: the task id and lease token reach TryCompleteMigration, while the
        /// failure reason is discarded.
        /// </summary>
        public Boolean MigrateFile(Int64 fileId, Int64 targetStorageId, Int64 migrationTaskId, String leaseToken)
            => MigrateFile(fileId, targetStorageId, migrationTaskId, leaseToken, out _);

        public Boolean MigrateFile(Int64 fileId, Int64 targetStorageId, Int64 migrationTaskId, String leaseToken, out String? failureReason)
            => MigrateFileInternal(fileId, targetStorageId, migrationTaskId, leaseToken, out failureReason);

        /// <summary>
        /// Returns true in three cases: the file is already on the target, the switch succeeds, or
        /// a concurrent run already moved it. It returns false with a reason when the switch is
        /// refused or any exception occurs. Exceptions never escape, because the outer catch
        /// handles them all.
        /// </summary>
        private Boolean MigrateFileInternal(Int64 fileId, Int64 targetStorageId, Int64? migrationTaskId, String? leaseToken, out String? failureReason)
        {
            // Success paths leave the reason null.
            failureReason = null;
            // Created outside the try so the finally block can still see which copy was written.
            var copy = new MigrationCopyState();
            try
            {
                // A missing record ends as SourceUnavailable. DescribeFailure later turns that
                // into the "source unavailable" reason.
                var source = _fileRepository.Get(fileId) ?? throw new StorageMigrationException(StorageMigrationException.FailureKind.SourceUnavailable, "Исходный файл не найден");
                // Проверяем, не является ли файл уже находящимся в целевом хранилище
                if (source.StorageId == targetStorageId)
                {
                    // Nothing is copied, and the failure reason stays null.
                    return true;
                }

                StorageConfigurationDto? targetConfiguration;
                try
                {
                    targetConfiguration = _storageConfigurationService.GetStorageConfigurationById(targetStorageId);
                }
                catch (ApiException exception) when (exception.ErrorCodes == 51001)
                {
                    throw new StorageMigrationException(StorageMigrationException.FailureKind.TargetUnavailable, $"Storage {targetStorageId} is unavailable", exception);
                }

                // A missing or disabled target configuration is refused before any data is read.
                if (targetConfiguration == null || !targetConfiguration.IsEnabled)
                {
                    throw new StorageMigrationException(StorageMigrationException.FailureKind.TargetUnavailable, $"Storage {targetStorageId} is unavailable");
                }

                // Получаем исходное хранилище
                var sourceStorageId = source.StorageId ??
                    _externalStorageFactory.GetAsync(null).GetAwaiter().GetResult()?.StorageId;

                // Получаем файл из исходного хранилища
                var sourceFile = _fileService.Get(fileId);
                // The service returns a tuple whose first item is the content stream. A null tuple
                // or a null stream both count as an unavailable source.
                if (sourceFile?.Item1 == null)
                {
                    throw new StorageMigrationException(StorageMigrationException.FailureKind.SourceUnavailable, $"File {fileId} is unavailable");
                }

                var sourceStream = sourceFile.Item1;
                // Disposes the source stream when the try block exits, whichever way it exits.
                using var sourceStreamDisposal = sourceStream;

                // The stream is read twice, once for the hash and once for the copy, so it must
                // support rewinding. This exception gets the generic reason.
                if (!sourceStream.CanSeek)
                {
                    throw new InvalidOperationException("Невозможно проверить исходный поток файла");
                }

                var sourceHash = ComputeHash(sourceStream);
                // Hashing leaves the stream at its end. Rewinding it lets the copy start from byte
                // zero.
                sourceStream.Position = 0;

                var (externalId, encryptionMetadata, isEncryptionEnabled) = source.DirectoryId != null
                    ? CopyFolder(source, targetStorageId, sourceStream, sourceHash, copy)
                    : CopyFile(source, targetStorageId, sourceStream, sourceHash, copy);

                // Recomputes the same metadata JSON that CopyFile used to read its copy back. When
                // the storage produced no metadata, a new entry records the target's encryption
                // flag and the target id.
                var updatedJson = _encryptionPolicy.UpdateFileEncryptionMetadata(
                    source.Json,
                    encryptionMetadata ?? new EncryptionMetadata
                    {
                        IsEncrypted = isEncryptionEnabled,
                        StorageId = targetStorageId
                    });

                // For a plain file this is the existing ExternalId. If that is null, it is the
                // SHA-1 of the id's invariant decimal text, so file 42 hashes the string "42".
                // Folder files resolve their id from the source record instead.
                var physicalFileId = source.DirectoryId == null
                    ? source.ExternalId ?? StringHelper.GetSha1Hash(fileId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : FolderPhysicalFileId.Resolve(source).ToString(System.Globalization.CultureInfo.InvariantCulture);

                // A false result means the record was not switched, for example because it changed
                // since it was read or the lease did not match. A null source storage id is passed
                // as 0.
                if (!_fileRepository.TryCompleteMigration(
                        source,
                        targetStorageId,
                        externalId,
                        updatedJson,
                        isEncryptionEnabled,
                        sourceStorageId.GetValueOrDefault(),
                        physicalFileId,
                        migrationTaskId,
                        leaseToken))
                {
                    // Re-reads the record. If another run has already put the file on the target,
                    // this counts as success. The copy state is still set, so the finally block
                    // removes this run's copy unless the record points at it.
                    var current = _fileRepository.Get(fileId);
                    if (current?.StorageId == targetStorageId)
                    {
                        return true;
                    }

                    // This case returns a reason without throwing, so nothing is logged as an
                    // error.
                    failureReason = "Файл изменился во время переноса; повторите операцию";
                    return false;
                }

                // Clearing the state before the finally block runs keeps it from deleting the copy
                // the record now references.
                copy.FileStorage = null;
                copy.FileRequest = null;
                copy.FolderStorage = null;
                copy.FolderId = null;

                _logger.LogInformation(
                    "Файл был мигрирован в целевое хранилище: FileId={FileId}, TargetStorageId=\"{TargetStorageId}\"",
                    fileId,
                    targetStorageId);
                return true;
            }
            catch (Exception exception)
            {
                // The flag is still true only when the failure happened while a
                // Persist*StorageService was writing or reading the copy. In that case HTTP errors
                // get the "FS HTTP: " prefix.
                failureReason = DescribeFailure(exception, copy.IsFsHttpOperation);
                _logger.LogError(exception, "Ошибка при миграции файла: FileId={FileId}, TargetStorageId=\"{TargetStorageId}\"",
                    fileId,
                    targetStorageId);
                return false;
            }
            finally
            {
                // Deletes the plain-file copy unless the current record's ExternalId equals the
                // ExternalId in the copy request. A failure here is only logged and does not
                // change the result.
                if (copy.FileStorage != null && copy.FileRequest != null)
                {
                    try
                    {
                        if (_fileRepository.Get(fileId)?.ExternalId != copy.FileRequest.ExternalId)
                        {
                            copy.FileStorage.Delete(copy.FileRequest);
                        }
                    }
                    catch (Exception cleanupException)
                    {
                        _logger.LogWarning(cleanupException,
                            "Не удалось удалить неиспользуемую копию: FileId={FileId}, TargetStorageId={TargetStorageId}",
                            fileId,
                            targetStorageId);
                    }
                }

                // Deletes the folder copy unless the current record's ExternalId equals the
                // formatted new folder id. All three values are needed for the Delete call.
                if (copy.FolderStorage != null && copy.FolderId.HasValue && copy.DirectoryId.HasValue)
                {
                    try
                    {
                        var current = _fileRepository.Get(fileId);
                        if (current?.ExternalId != FolderPhysicalFileId.Format(copy.FolderId.Value))
                        {
                            copy.FolderStorage.Delete(copy.DirectoryId.Value, copy.FolderId.Value, FileStorageConsts.DocDefault);
                        }
                    }
                    catch (Exception cleanupException)
                    {
                        _logger.LogWarning(cleanupException,
                            "Не удалось удалить папочную копию: FileId={FileId}, TargetStorageId={TargetStorageId}",
                            fileId,
                            targetStorageId);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the source stream as a new file in the target folder storage under a fresh id,
        /// then reads it back and compares hashes. It returns the formatted id, the metadata left
        /// on the request after Save, and the storage's encryption flag.
        /// </summary>
        private (string ExternalId, EncryptionMetadata? EncryptionMetadata, bool IsEncryptionEnabled) CopyFolder(
            FileEntity source,
            Int64 targetStorageId,
            Stream sourceStream,
            Byte[] sourceHash,
            MigrationCopyState copy)
        {
            var folderStorage = _externalStorageFactory.GetFolderAsync(targetStorageId).GetAwaiter().GetResult()!;

            // A fresh id means the copy never overwrites the source entry in the same directory.
            var newFileId = FolderPhysicalFileId.New();

            var copyRequest = new PersistFolderStorageRequest
            {
                DirectoryId = source.DirectoryId!.Value,
                FileId = newFileId,
                StorageId = targetStorageId,
                Stream = sourceStream,
                StorageName = FileStorageConsts.DocDefault,
                MetadataJson = source.Json,
                SkipSaveLocalStorage = true,
                PreserveSourceState = true
            };

            // State is recorded before Save, so a copy left by a Save that throws midway is still
            // cleaned up.
            copy.FolderStorage = folderStorage;
            copy.FolderId = newFileId;
            copy.DirectoryId = source.DirectoryId.Value;
#pragma warning disable CS0612
            copy.IsFsHttpOperation = folderStorage is PersistFolderStorageService;
#pragma warning restore CS0612
            folderStorage.Save(copyRequest);

            // Encrypted folder storage is read back through GetMigrationStream with the request's
            // encryption metadata. Other folder storages use GetStream.
            using var verificationStream = folderStorage is EncryptFolderStorageService encryptedStorage
                ? encryptedStorage.GetMigrationStream(source.DirectoryId!.Value, newFileId, copyRequest.EncryptionMetadata, FileStorageConsts.DocDefault)
                : folderStorage.GetStream(source.DirectoryId!.Value, newFileId, FileStorageConsts.DocDefault);
            VerifyHash(verificationStream, sourceHash);
            // Reached only after verification passes. A failed check throws a
            // StorageMigrationException, which DescribeFailure maps without using this flag.
            copy.IsFsHttpOperation = false;
            return (FolderPhysicalFileId.Format(newFileId), copyRequest.EncryptionMetadata, folderStorage.IsEncryptionEnabled);
        }

        /// <summary>
        /// Same copy-and-verify flow for files without a directory. The copy goes under a
        /// per-attempt ExternalId, such as "migration-42-" followed by 32 hex digits, so retries
        /// never collide.
        /// </summary>
        private (string ExternalId, EncryptionMetadata? EncryptionMetadata, bool IsEncryptionEnabled) CopyFile(
            FileEntity source,
            Int64 targetStorageId,
            Stream sourceStream,
            Byte[] sourceHash,
            MigrationCopyState copy)
        {
            var fileStorage = _externalStorageFactory.GetAsync(targetStorageId).GetAwaiter().GetResult()!;

            var copyRequest = new PersistStorageRequest
            {
                StorageId = targetStorageId,
                FileId = source.Id.ToString(),
                ExternalId = $"migration-{source.Id}-{Guid.NewGuid():N}",
                Stream = sourceStream,
                StorageName = FileStorageConsts.DocDefault,
                MetadataJson = source.Json,
                SkipSaveLocalStorage = true,
                PreserveSourceState = true
            };

            // Set before Save so the finally block can remove a copy even if Save or verification
            // throws.
            copy.FileStorage = fileStorage;
            copy.FileRequest = copyRequest;
#pragma warning disable CS0612
            copy.IsFsHttpOperation = fileStorage is PersistFileStorageService;
#pragma warning restore CS0612
            // The id returned by Save is the one that is read back and later stored on the record.
            var newExternalId = fileStorage.Save(copyRequest);

            var isEncryptionEnabled = fileStorage.IsEncryptionEnabled;
            // The read-back request needs the metadata JSON the record will hold, so it is built
            // here from the encryption metadata that Save left on the request.
            var updatedJson = _encryptionPolicy.UpdateFileEncryptionMetadata(
                source.Json,
                copyRequest.EncryptionMetadata ?? new EncryptionMetadata
                {
                    IsEncrypted = isEncryptionEnabled,
                    StorageId = targetStorageId
                });

            using var verificationStream = fileStorage.GetStream(new PersistStorageRequest
            {
                FileId =source.Id.ToString(),
                ExternalId = newExternalId,
                StorageId = targetStorageId,
                StorageName = FileStorageConsts.DocDefault,
                MetadataJson = updatedJson
            });
            VerifyHash(verificationStream, sourceHash);
            copy.IsFsHttpOperation = false;
            return (newExternalId, copyRequest.EncryptionMetadata, isEncryptionEnabled);
        }

        /// <summary>
        /// A null stream and a hash mismatch both end as IntegrityMismatch. The verified stream is
        /// consumed to its end.
        /// </summary>
        private static void VerifyHash(Stream? verified, Byte[] sourceHash)
        {
            if (verified is null || !ComputeHash(verified).SequenceEqual(sourceHash))
            {
                throw new StorageMigrationException(StorageMigrationException.FailureKind.IntegrityMismatch,
                    "Целевой файл не прошёл проверку целостности");
            }
        }

        /// <summary>
        /// Maps an exception to a short reason for the caller. It unwraps AggregateException to its
        /// base exception, checks storage and migration types first, then IOException, and falls
        /// back to a generic message.
        /// </summary>
        private static string DescribeFailure(Exception exception, bool fsHttpOperation)
        {
            var root = exception is AggregateException aggregate ? aggregate.GetBaseException() : exception;
            if (root is StorageMigrationException migration)
            {
                return migration.Reason switch
                {
                    StorageMigrationException.FailureKind.LocalSpace => "Local: недостаточно места в целевом хранилище",
                    StorageMigrationException.FailureKind.SourceUnavailable => "Исходный файл недоступен",
                    StorageMigrationException.FailureKind.TargetUnavailable => "Целевое хранилище отключено или не настроено",
                    StorageMigrationException.FailureKind.IntegrityMismatch => "Целевой файл не прошёл проверку SHA-256",
                    _ => "Не удалось завершить перенос файла; проверьте доступность исходного и целевого хранилищ"
                };
            }

            // Known S3 status codes get specific texts. Any other code is shown as a number, for
            // example "HTTP 500".
            if (root is Amazon.S3.AmazonS3Exception s3)
            {
                return s3.StatusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => "S3: целевой бакет или объект не найден",
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "S3: нет доступа к целевому бакету",
                    System.Net.HttpStatusCode.InsufficientStorage => "S3: недостаточно места в целевом хранилище",
                    _ => $"S3: запись или чтение не удались (HTTP {(int)s3.StatusCode})"
                };
            }

            // StatusCode can be null here, which falls to the default text. The prefix depends on
            // whether the failure came during a Persist*StorageService copy operation.
            if (root is System.Net.Http.HttpRequestException http)
            {
                var prefix = fsHttpOperation ? "FS HTTP: " : "";
                var reason = http.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "нет доступа к хранилищу",
                    System.Net.HttpStatusCode.InsufficientStorage => "недостаточно места в целевом хранилище",
                    _ => "хранилище недоступно или отклонило запрос"
                };
                return prefix + reason;
            }

            if (root is IOException)
            {
                return "Ошибка чтения исходного файла или записи в целевое хранилище";
            }

            return "Не удалось завершить перенос файла; проверьте доступность исходного и целевого хранилищ";
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns 32 bytes. The SHA256
        /// instance is disposed afterwards.
        /// </summary>
        private static byte[] ComputeHash(Stream stream)
        {
            using var hash = SHA256.Create();
            return hash.ComputeHash(stream);
        }

        /// <summary>
        /// Создает задачи на миграцию файлов и публикует сообщения в очередь
        /// </summary>
        /// <param name="filesToMigrate">Список файлов для миграции (идентификатор файла и целевое хранилище)</param>
        /// <param name="storageMigrationId">Идентификатор общей задачи миграции (опционально)</param>
        /// <returns>Созданные задачи на миграцию</returns>
        public IEnumerable<UserTask> MigrateFilesBatch(
            IEnumerable<FileIdentifier> filesToMigrate,
            Int64? storageMigrationId)
        {
            // Null input throws. The sequence is copied once, so a lazy source is enumerated only
            // a single time.
            ArgumentNullException.ThrowIfNull(filesToMigrate);

            var filesList = filesToMigrate.ToArray();

            // An empty batch returns an empty result without touching the repository or the bus.
            if (filesList.Length == 0)
            {
                return Enumerable.Empty<UserTask>();
            }

            var tasks = new List<UserTask>();

            foreach (var file in filesList)
            {
                // Создаем сообщение для миграции
                var message = new MigrateFileMessage
                {
                    FileId = file.FileId,
                    TargetStorageId = file.TargetStorageId
                };

                // Создаем задачу в БД
                var task = new UserTask
                {
                    Type = UserTaskType.FileMigration,
                    Status = UserTaskStatus.Created,
                    ParentId = storageMigrationId
                };

                // Сохраняем задачу чтобы получить ID
                var savedTask = _taskRepository.Save(task);

                // Устанавливаем TaskId в сообщение
                message.TaskId = savedTask.Id;

                // Сериализуем сообщение в JSON и сохраняем в задачу
                savedTask.Json = JsonConvert.SerializeObject(message);
                // The second save stores the message JSON, which needs the Id produced by the
                // first save.
                _taskRepository.Save(savedTask);

                tasks.Add(savedTask);

                // Публикуем сообщение в очередь после сохранения задачи
                _busManager.Publish(message);
            }

            // An exception from Save or Publish stops the loop. Tasks handled before it stay saved
            // and published, and the list is never returned.
            return tasks;
        }

        /// <summary>
        /// Состояние созданной при переносе копии файла
        /// </summary>
        private sealed class MigrationCopyState
        {
            /// <summary>
            /// Set only by CopyFile. The finally block deletes through this storage when the
            /// request's ExternalId is not on the record.
            /// </summary>
            public IPersistFileStorageService? FileStorage { get; set; }

            public PersistStorageRequest? FileRequest { get; set; }

            /// <summary>
            /// Set only by CopyFolder, together with the new folder file id and the directory id.
            /// </summary>
            public IPersistFolderStorageService? FolderStorage { get; set; }

            public Int64? FolderId { get; set; }

            public Int64? DirectoryId { get; set; }

            /// <summary>
            /// True only between choosing a Persist*StorageService and finishing verification.
            /// </summary>
            public Boolean IsFsHttpOperation { get; set; }
        }
    }
}
