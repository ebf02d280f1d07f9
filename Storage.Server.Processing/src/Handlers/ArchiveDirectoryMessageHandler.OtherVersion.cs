/*
 * Builds a zip of a document directory for a user task and attaches it to that task. Handle checks
 * that the directory exists and that the user has rights to it. Process then recursively mirrors
 * the permitted subdirectories and documents into a fresh temp folder, and ZipDir zips that
 * folder, saves the zip as a file owned by the task's user, links it to the task and publishes a
 * metrics message. Task progress goes through UserTaskUpdate: InProgress at start, 50 after
 * copying, Completed with 100 after saving, and Fails on a missing directory, denied access or an
 * exception. The temp folder and zip are deleted whatever the outcome.
 */
namespace Storage.Server.Processing.Handlers;

#region using

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using FileEntity = Storage.Server.Dal.Files.Entities.FileEntity;

#endregion

/// <summary>
/// Обработчик сообщений для архивации папок.
/// </summary>
public sealed class ArchiveDirectoryMessageHandler : IMessageHandler<ArchiveDirectoryMessage>
{
    /// <summary>
    /// Сервис для работы с файлами.
    /// </summary>
    private readonly IFileService _fileService;

    /// <summary>
    /// Сервис для работы с документами.
    /// </summary>
    private readonly IDocumentService _documentService;

    /// <summary>
    /// Сервис для работы с каталогами.
    /// </summary>
    private readonly IDirectoryService _directoryService;

    /// <summary>
    /// Сингл шина.
    /// </summary>
    private readonly ISingleRmqBus _singleRmqBus;

    /// <summary>
    /// Репозиторий пользовательских задач.
    /// </summary>
    private readonly ITaskRepository _taskRepository;

    /// <summary>
    /// Репозиторий документов.
    /// </summary>
    private readonly IDocumentRepository _documentRepository;

    /// <summary>
    /// Репозиторий папок.
    /// </summary>
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

    /// <summary>
    /// Логгер.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Папка для архивных файлов.
    /// </summary>
    private readonly string _folder;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ArchiveDirectoryMessageHandler"/>.
    /// </summary>
    /// <param name="fileService">Сервис для работы с файлами.</param>
    /// <param name="directoryService">Сервис для работы с каталогами.</param>
    /// <param name="documentService">Сервис для работы с документами.</param>
    /// <param name="taskRepository">Репозиторий пользовательских задач.</param>
    /// <param name="documentRepository">Репозиторий документов.</param>
    /// <param name="documentDirectoryRepository">Репозиторий каталогов.</param>
    /// <param name="factory">Фабрика логгера.</param>
    /// <param name="singleRmqBus">Сингл шина.</param>
    public ArchiveDirectoryMessageHandler(
        IFileService fileService,
        IDirectoryService directoryService,
        IDocumentService documentService,
        ITaskRepository taskRepository,
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        ILoggerFactory factory,
        ISingleRmqBus singleRmqBus)
    {
        _fileService = fileService;
        _directoryService = directoryService;
        _documentService = documentService;
        _taskRepository = taskRepository;
        _documentRepository = documentRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _singleRmqBus = singleRmqBus;
        _logger = factory.CreateLogger<ArchiveDirectoryMessageHandler>();

        // The temp root is resolved once per handler instance. Each message works in its own
        // GUID-named subfolder under it, so messages handled at the same time never share paths.
        _folder = TempFileHelpers.GetTempDir();
    }

    /// <summary>
    /// Обработка сообщения.
    /// </summary>
    /// <param name="message">Сообщение.</param>
    public void Handle(ArchiveDirectoryMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start ArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
        }

        var userTask = message.Task;

        // The task is saved as InProgress before any lookup, so even a missing directory moves it
        // through InProgress to Fails.
        UserTaskUpdate(userTask, UserTaskStatus.InProgress);

        // Get takes a collection of ids. FirstOrDefault yields null when the id matches nothing.
        var directory = _documentDirectoryRepository.Get([message.DirectoryId]).FirstOrDefault();

        if (directory == null)
        {
            _logger.LogError("Directory {MessageDirectoryId} does not exists", message.DirectoryId);

            UserTaskUpdate(userTask, UserTaskStatus.Fails);

            return;
        }

        // The directory rights check runs only when the message carries a user. With a null user
        // this check is skipped, and inside Process documents and subfolders then pass only
        // through the access link.
        if (message.User != null && !_directoryService.HasRightsToDirectory(
                directory.Id,
                message.User,
                AccessType.Get))
        {
            _logger.LogError("User {UserId} does not have access rights to directory {DirectoryId}", message.User.Id, directory.Id);

            UserTaskUpdate(userTask, UserTaskStatus.Fails);

            return;
        }
        
        // The zip path is the work folder's path plus ".zip", so the archive is written next to
        // the folder being zipped rather than inside it.
        var workDir = Guid.NewGuid().ToString();
        string rootPath = Path.Combine(_folder, workDir);
        var zipPath = $"{rootPath}.zip";
        try
        {
            Directory.CreateDirectory(rootPath);

            Process(
                directory,
                message.User,
                message.AccessLink,
                rootPath,
                message.DocumentIds,
                message.SubDirectoryIds);

            // A null status only records progress: the percent becomes 50 and the status stays
            // InProgress.
            UserTaskUpdate(userTask, null, 50);

            string rootName = GetNameDir(directory);
            // The "s" format gives a sortable timestamp such as yyyy-MM-ddTHH:mm:ss. This string
            // is only stored as the FileEntity name; it is never used as a disk path, so the
            // colons in it are not a problem.
            string fileName = $"disk_{rootName}_{DateTime.UtcNow:s}.zip";

            ZipDir(rootPath, zipPath, userTask, fileName);

            UserTaskUpdate(userTask, UserTaskStatus.Completed, 100);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("End Archive directory {MessageDirectoryId} to {TaskId}", message.DirectoryId, message.Task.Id);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error archive DirectoryId:{MessageDirectoryId};Message:{ExMessage}", message.DirectoryId, exception.Message);
            UserTaskUpdate(userTask, UserTaskStatus.Fails);
            // The task is marked Fails first and the exception is then rethrown, so the caller
            // still sees the failure.
            throw;
        }
        finally
        {
            // The early returns above happen before the try block, so this cleanup runs only once
            // the work folder path has been set up. The zip is deleted only if ZipDir got far
            // enough to create it.
            Directory.Delete(rootPath, true);
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Finish ArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
        }
    }

    /// <summary>
    /// Обновляет задачу.
    /// </summary>
    /// <param name="task">Задача.</param>
    /// <param name="status">Статус.</param>
    /// <param name="percent">Прогресс.</param>
    private void UserTaskUpdate(UserTask task, UserTaskStatus? status, double? percent = null)
    {
        // A null argument leaves that field of the task unchanged, but the task is saved on every
        // call.
        if (percent.HasValue)
        {
            task.Percent = percent.Value;
        }

        if (status.HasValue)
        {
            task.Status = status.Value;
        }

        _taskRepository.Save(task);
    }

    /// <summary>
    /// Проверяет каталог на корневой элемент и возвращает имя.
    /// </summary>
    /// <param name="directory">Запрашиваемый каталог.</param>
    private static string GetNameDir(DocumentDirectory directory)
    {
        // Only Base directories use their own name. Any other type uses the text of its enum
        // value.
        if (directory.Type == DirectoryType.Base)
        {
            return directory.Name;
        }

        return directory.Type.ToString();
    }

    /// <summary>
    /// Запишает файлы в ZIP-архив
    /// </summary>
    /// <param name="rootPath">Каталог с запрашиваемыми файлами.</param>
    /// <param name="zipPath">ZIP - архив.</param>
    /// <param name="messageTask">Сообщение.</param>
    /// <param name="fileName">Имя файла.</param>
    private void ZipDir(string rootPath, string zipPath, UserTask messageTask, string fileName)
    {
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start zip directory {RootPath} to {ZipPath}", rootPath, zipPath);
        }

        // CreateFromDirectory archives the whole work folder, including the top folder that
        // Process created for the directory.
        ZipFile.CreateFromDirectory(rootPath, zipPath);

        // The stream stays open until the file save, the task link and the metrics publish have
        // all finished. Size is taken from the stream length.
        using (var stream = new FileStream(zipPath, FileMode.Open))
        {
            var file = new FileEntity
            {
                AccessModifier = 1,
                MimeType = "application/zip",
                Name = fileName,
                Size = stream.Length,
                OwnerId = messageTask.UserId,
            };

            // SkipSaveLocalStorage is set to true in the save request. The returned entity
            // supplies the Id and ExternalId used below.
            var fileEntity = _fileService.Save(
                new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = file,
                    Stream = stream,
                });

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("File saved fileId:{ResultId} ExternalId:{ResultExternalId}, name:{ZipPath}", fileEntity.Id, fileEntity.ExternalId, zipPath);
            }

            // Links the saved archive to the task so the archive can be found from the task.
            _taskRepository.AddLink(new TaskLinked
            {
                FileId = fileEntity.Id,
                TaskId = messageTask.Id,
                UserId = messageTask.UserId,
            });

            // A new file now belongs to the task's user, so a metrics recalculation is requested
            // for that user.
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = messageTask.UserId });
        }
    }

    /// <summary>
    /// Заменяет некорректные символы в названии файлов или папок.
    /// </summary>
    /// <param name="filename">Название.</param>
    /// <returns>Название с заменёнными символами.</returns>
    private static string ReplaceInvalidChars(string filename)
    {
        if (string.IsNullOrEmpty(filename))
        {
            return string.Empty;
        }

        // Splitting on every invalid character and joining with "_" replaces each invalid
        // character with an underscore, for example "a/b" becomes "a_b". The set of invalid
        // characters depends on the operating system.
        return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// Обработка пользовательской задачи.
    /// </summary>
    /// <param name="directory">Каталог.</param>
    /// <param name="user">Пользователь.</param>
    /// <param name="accessLink">Ссылка на доступ.</param>
    /// <param name="rootPath">Каталог с запрашиваемыми файлами.</param>
    /// <param name="documentIds">Фильтр документов.</param>
    /// <param name="subDirectoryIds">Фильтр подкаталогов.</param>
    private void Process(
        DocumentDirectory directory,
        User user,
        LinkItem accessLink,
        string rootPath,
        List<long> documentIds,
        List<long> subDirectoryIds)
    {
        var docs = new List<DocumentInfo>();
        var subDirs = new List<DocumentDirectory>();
        // The link counts only if it points at a folder and its access type includes read rights.
        // Otherwise the link never widens access below.
        var hasAccessLink = accessLink is { EntityType: EntityTypes.Folder } && accessLink.AccessType.HasRights(AccessExt.ReadRights);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Start archive directory:{DirectoryId} to:{RootPath}; docs filter count:{DocumentIdsCount}; folders filter count:{Count}", 
                directory.Id,
                rootPath,
                documentIds?.Count ?? 0,
                subDirectoryIds?.Count ?? 0);
        }

        try
        {
            // Without filters, the folder takes all documents of the directory plus its direct
            // child directories. With filters, only the requested ids that sit directly in this
            // directory are kept. If only document ids are given, subDirs stays empty and no
            // subfolders are archived, and the reverse holds as well.
            if (!documentIds.FastAny() && !subDirectoryIds.FastAny())
            {
                docs = _documentRepository.GetShort(directory.Id);
                subDirs = _documentDirectoryRepository.Get(
                    new GetDocumentDirectory
                    {
                        Ids = [directory.Id],
                        OnlyChildren = true
                    });
            }
            else
            {
                if (documentIds.FastAny())
                {
                    docs = _documentRepository.GetShort(documentIds).Where(doc => doc.DirectoryId == directory.Id).ToList();
                }

                if (subDirectoryIds.FastAny())
                {
                    subDirs = _documentDirectoryRepository.Get(subDirectoryIds)
                        .Where(subDir => subDir.ParentId == directory.Id)
                        .ToList();
                }
            }

            if (docs.FastAny())
            {
                // The allowed set starts empty. User rights and the access link each add ids to
                // it, so a document is kept if either grants it. With no user and no usable link,
                // every document is dropped.
                var allowed = new HashSet<long>();
                if (user != null)
                {
                    var ids = docs.Select(doc => doc.Id).ToList();
                    allowed = _documentService.HasRightsToDocuments(user, AccessType.Get, ids).ToHashSet();
                }

                // The link is checked once against this directory. If it passes, every listed
                // document is allowed.
                if (hasAccessLink && _directoryService.HasRightToDirectory(accessLink, directory.Id, AccessType.Get))
                {
                    allowed.UnionWith(docs.Select(document => document.Id));
                }

                docs = docs.Where(doc => allowed.Contains(doc.Id)).ToList();
            }

            if (subDirs.FastAny())
            {
                var ids = subDirs.Select(subDir => subDir.Id).ToList();

                var allowed = new HashSet<long>();

                if (user != null)
                {
                    allowed = _directoryService.HasRightsToDirectories(ids, user, AccessType.Get).ToHashSet();
                }

                // For subdirectories, the link is checked separately for each id, so a link can
                // allow some children and not others.
                if (hasAccessLink)
                {
                    foreach (var i in ids)
                    {
                        if (_directoryService.HasRightToDirectory(accessLink, i, AccessType.Get))
                        {
                            allowed.Add(i);
                        }
                    }
                }
                
                subDirs = subDirs.Where(subDir => allowed.Contains(subDir.Id)).ToList();
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Found documents {DocumentsCount} and subDirectories {SubDirectoriesCount} for archive directory:{DirectoryId} to:{RootPath}", 
                    docs.Count,
                    subDirs.Count,
                    directory.Id,
                    rootPath);
            }
            
            // A name of "." or ".." would mean the current or parent folder in Path.Combine, so
            // such names become "_" or "__". An empty name becomes string.Empty, and current is
            // then rootPath itself.
            var currentName = ReplaceInvalidChars(directory.Name);
            if (currentName is "." or "..")
            {
                currentName = currentName.Replace('.', '_');
            }

            var current = Path.Combine(rootPath, currentName);
            // The folder is created even when nothing will be copied into it, so empty directories
            // still show up in the archive.
            if (!Directory.Exists(current))
            {
                Directory.CreateDirectory(current);
            }
            
            if (subDirs.FastAny() || docs.FastAny())
            {
                foreach (var subDir in subDirs)
                {
                    // Subdirectories are handled one after another before any document is copied.
                    // Null filters mean every nested level takes all of its contents, with rights
                    // checked again at each level.
                    Process(subDir, user, accessLink, current, null, null);
                }

                // Documents are copied in parallel; picking a free name and creating the file are
                // done under a lock, so two documents with the same name get different suffixes.
                var nameLock = new object();
                // Only the document copies of this level run in parallel.
                Parallel.ForEach(docs, documentInfo =>
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Start copy document:{DocumentInfoId}", documentInfo.Id);
                    }

                    // A null result is only logged, and that document is left out of the archive.
                    var fileResult = _fileService.Get(documentInfo);
                    if (fileResult != null)
                    {
                        // Disposing sourceStream at the end of the lambda closes the source stream
                        // whether or not it was copied.
                        using var sourceStream = fileResult.Stream;
                        var docName = ReplaceInvalidChars(documentInfo.Name);

                        var fileName = Path.Combine(current, docName);

                        // Name clashes get a numbered suffix after the full name, extension
                        // included. If "a.txt" already exists, the next document becomes
                        // "a.txt-Copy-1" and the one after that "a.txt-Copy-2".
                        var i = 0;
                        FileStream stream;
                        lock (nameLock)
                        {
                            while (File.Exists(fileName))
                            {
                                fileName = Path.Combine(current, $"{docName}-Copy-{++i}");
                            }

                            // CreateNew inside the lock claims the chosen name at once, so another
                            // thread's File.Exists check will see it as taken.
                            stream = new FileStream(fileName, FileMode.CreateNew);
                        }

                        using (stream)
                        {
                            if (fileResult.Stream != null)
                            {
                                fileResult.Stream.CopyTo(stream);
                                // Flush(true) pushes the data to disk before the folder is later
                                // zipped.
                                stream.Flush(true);
                            }
                        }

                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("End copy document:{DocumentInfoId}", documentInfo.Id);
                        }
                    }
                    else
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Document not found:{DocumentInfoId}", documentInfo.Id);
                        }
                    }
                });
            }
        }
        catch (Exception exception)
        {
            // The error is logged and rethrown, so a failure in a nested folder is logged once at
            // each enclosing level and then reaches Handle.
            _logger?.LogError(exception, "Can not archive directory {DirectoryId}", directory.Id);

            throw;
        }
    }
}
