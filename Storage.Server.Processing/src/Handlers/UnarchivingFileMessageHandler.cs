/*
 * Unpacks a stored zip document into the storage tree as a new directory, in response to a queue
 * message that also carries a user task whose status it keeps current. Handle checks write rights
 * on the destination and copies the archive into a fresh per-message temp folder. It extracts the
 * archive there under size, entry, depth and path-length limits plus the user's remaining quota,
 * then walks the extracted folders to create directories, files and documents. Each created item
 * gets user action records, and a metrics message is published at the end. The temp folder is
 * deleted on every exit path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.UserQuotas;
using System;

namespace Storage.Server.Processing.Handlers
{
    /// <summary>
    /// A handler instance holds only configuration and services, so per-message state lives in
    /// locals and in a temp folder named per call.
    /// </summary>
    public sealed class UnarchivingFileMessageHandler : IMessageHandler<UnarchivingFileDirectoryMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        private readonly Contracts.UserTasks.ITaskRepository _taskRepository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IUserActionService _actionService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly ILogger _logger;
        private readonly ISingleRmqBus _singleRmqBus;
        /// <summary>
        /// Root under which each message gets its own GUID-named working folder; it is resolved
        /// once, in the constructor.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Limits handed to SafeZipExtractor on every call, built once from four handler settings.
        /// </summary>
        private readonly Storage.Server.Services.Impl.Helpers.ZipExtractionLimits _extractionLimits;

        public UnarchivingFileMessageHandler(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            IDirectoryService directoryService,
            IDocumentService documentService,
            Contracts.UserTasks.ITaskRepository taskRepository,
            IDocumentDirectoryRepository documentDirectoryRepository,
            IUserActionService actionService,
            IUserQuotaService userQuotaService,
            ILogger<UnarchivingFileMessageHandler> logger,
            ISingleRmqBus singleRmqBus)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _directoryService = directoryService;
            _documentService = documentService;
            _taskRepository = taskRepository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _actionService = actionService;
            _userQuotaService = userQuotaService;
            _logger = logger;
            _singleRmqBus = singleRmqBus;
            // The "dir" setting falls back to TempFileHelpers.GetTempDir(). Path.Combine keeps a
            // relative value under the application base directory, while an absolute value
            // replaces the base entirely.
            var dir = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "dir", TempFileHelpers.GetTempDir());
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir);
            // Each limit is read with GetAttIntValue without a default argument, unlike the "dir"
            // setting above.
            _extractionLimits = Storage.Server.Services.Impl.Helpers.ZipExtractionLimits.Create(
                MessageHandlerSettingsHelper.GetAttIntValue(_settings, "maxUnzipSizeMb"),
                MessageHandlerSettingsHelper.GetAttIntValue(_settings, "maxUnzipEntries"),
                MessageHandlerSettingsHelper.GetAttIntValue(_settings, "maxUnzipDepth"),
                MessageHandlerSettingsHelper.GetAttIntValue(_settings, "maxUnzipPathLength"));
        }

        public void Handle(UnarchivingFileDirectoryMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));
            // A new GUID per call keeps concurrent messages from sharing a working folder; the
            // finally block deletes this folder recursively.
            var path = Guid.NewGuid().ToString();
            var destPathDir = Path.Combine(_folder, path);
            Directory.CreateDirectory(destPathDir);

            var task = message.Task;
            
            //обновляем таску
            task.Status = Contracts.UserTasks.UserTaskStatus.Processing;
            // This save runs outside the try block, so the catch and finally blocks below do not
            // cover it.
            _taskRepository.Save(task);
            
            try
            {
                // Blocks on the repository task's Result and takes the first match for this id and
                // user. If none is found the whole block is skipped, and the task still ends as
                // Success below.
                var documentInfo = _documentRepository.GetDocuments(new GetDocument{Id = message.DocumentId, User = message.User}).Result.FirstOrDefault();
                if (documentInfo != null)
                {
                    var destDirId = message.DestDirId;
                    // A DestDirId of 0 means extracting next to the archive: for an archive in
                    // directory 5, destDirId becomes 5.
                    if (destDirId == 0L)
                    {
                        destDirId = documentInfo.DirectoryId;
                    }

                    // Either Write or Full access is enough; the request is rejected only when
                    // both checks fail. The early return still runs the finally block, so the temp
                    // folder is removed.
                    if (!_directoryService.HasRightsToDirectory(destDirId, message.User, Contracts.AccessType.Write) &&
                        !_directoryService.HasRightsToDirectory(destDirId, message.User, Contracts.AccessType.Full))
                    {
                        _logger.LogWarning("Unarchive rejected: user {UserId} has no write access to directory {DirectoryId}",
                            message.User?.Id, destDirId);
                        task.Status = Contracts.UserTasks.UserTaskStatus.Error;
                        task.Message = "No write access to destination directory";
                        _taskRepository.Save(task);
                        return;
                    }

                    var destDir = _directoryService.GetDirectory(destDirId);
                    
                    // Remaining quota is computed before extraction and passed to the extractor as
                    // an extra ceiling; this value is -1 when quota data is incomplete.
                    var availableSpaceForUser = GetUserAvailableSpaceByQuota(message.User);
                    // Copies the archive bytes into the temp folder. Null means the file service
                    // had no file for the document, and that ends the task as Error without
                    // extracting.
                    var destPath = CopyDocument(documentInfo, destPathDir);
                    if (destPath != null)
                    {
                        // The new directory name is the archive name without its extension, made
                        // unique among the destination's children: report.zip becomes report, or
                        // report(1) if report is taken.
                        var newDirName = GetFreeDirectoryName(destDirId, Path.GetFileNameWithoutExtension(destPath));
                        var newDirPath = Path.Combine(destPathDir, newDirName);
                        if (!Directory.Exists(newDirPath))
                        {
                            Directory.CreateDirectory(newDirPath);
                        }
                        // Extraction fills the uniquely named folder on disk, so SaveDirectories
                        // receives that folder as the single root to mirror into storage.
                        SafeZipExtractor.ExtractToDirectory(destPath, newDirPath, _extractionLimits, availableSpaceForUser);
                        // Runs only after extraction returns, so an extraction that throws reaches
                        // the catch block before SaveDirectories has created anything.
                        SaveDirectories(new[] { newDirPath }, destDirId, message.User, documentInfo);
                        SaveUserActions(message, documentInfo, destDir);
                        // Published only on this path, after all directories, files and actions
                        // have been saved.
                        _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = message.User.Id });
                    }
                    else
                    {
                        task.Status = Contracts.UserTasks.UserTaskStatus.Error;
                        _taskRepository.Save(task);
                        return;
                    }
                }

                task.Status = Contracts.UserTasks.UserTaskStatus.Success;
                _taskRepository.Save(task);
            }
            catch (Exception e)
            {
                // The task records the exception text, and the rethrow lets the failure reach
                // Handle's caller after the task is saved.
                _logger.LogError(e, "{ExMessage}", e.Message);
                
                task.Status = Contracts.UserTasks.UserTaskStatus.Error;
                task.Message = e.Message;
                _taskRepository.Save(task);
                throw;
            }
            finally
            {
                // Runs after success, an early return or an exception, deleting the copied archive
                // and the extracted tree.
                Directory.Delete(destPathDir, true);
            }
        }

        /// <summary>
        /// Returns a name not used by any child of the parent directory, compared with ordinal,
        /// case-sensitive matching. With children docs and docs(1), the input docs returns docs(2).
        /// Only storage children are checked, not the disk.
        /// </summary>
        private string GetFreeDirectoryName(long parentDirectoryId, string name)
        {
            var dirs = _documentDirectoryRepository.GetChildren([parentDirectoryId]);
            var names = dirs.Select(x => x.Name).ToHashSet(System.StringComparer.Ordinal);
            var result = name;
            var i = 1;
            while (names.Contains(result))
            {
                result = $"{name}({i})";
                i++;
            }
            return result;
        }

        /// <summary>
        /// Records the unzip as one document action plus directory actions cloned from it: one for
        /// the archive's own directory, and one for DestDirId when it differs. An archive in
        /// directory 5 with DestDirId 9 gives three actions, and DestDirId 5 gives two.
        /// </summary>
        private void SaveUserActions(UnarchivingFileDirectoryMessage message, DocumentInfo document,
            DocumentDirectoryDataModel destDirectory)
        {
            var actions = new List<UserActionData>();
            var action = new UserActionData
            {
                UserId = message.User.Id,
                Date = DateTime.UtcNow,
                CustomerId = message.User.CustomerId,
                Type = UserActionType.UnZipDocument,
                EntityType = EntityTypes.Document,
                EntityId = message.DocumentId,
                Obj = new DocumentUserActionJson
                {
                    Context = message.User?.ApiContext,
                    Document = new DocumentInfo { Id = message.DocumentId, Name = document.Name },
                    ToDirectoryId = message.DestDirId,
                    ToDirectoryName = destDirectory.Name
                }
            };
            actions.Add(action);
            var actionDir = action.Clone();
            actionDir.EntityType = EntityTypes.Directory;
            actionDir.EntityId = document.DirectoryId;
            actionDir.IsAdditional = true;
            actions.Add(actionDir);
            
            if (document.DirectoryId != message.DestDirId)
            {
                var destDirAction = action.Clone();
                destDirAction.EntityType = EntityTypes.Directory;
                destDirAction.EntityId = message.DestDirId;
                destDirAction.IsAdditional = true;
                actions.Add(destDirAction);
            }
            _actionService.Save(actions);
        }

        /// <summary>
        /// For each extracted file, creates a stored file entity and a document pointing to it,
        /// then saves an AddDocument action plus a clone on the parent directory marked additional.
        /// The name from FileGroupNameHelper.NormalizeFileName is used for the entity, the MIME
        /// type and the action.
        /// </summary>
        private void SaveFiles(string[] files, long parentDirId, Contracts.Models.User user, DocumentInfo archiveDoc)
        {
            foreach (var filename in files)
            {
                var name = Path.GetFileName(filename);
                name = FileGroupNameHelper.NormalizeFileName(name);
                // The open stream supplies both the size and the content passed to the file
                // service, and it stays open until the document and actions for this file are
                // saved.
                using (var reader = new FileStream(filename, FileMode.Open))
                {
                    var file = new FileEntity
                    {
                        AccessModifier = (byte)FileAccessModifier.Private,
                        DirectoryId = parentDirId,
                        MimeType = FileMimeType.GetMimeType(name),
                        Name = name,
                        Size = reader.Length,
                        OwnerId = user.Id
                    };
                    // The document below reads file.Id after this call, so it links to whatever id
                    // the save left on the entity.
                    _fileService.Save(new SaveFileServiceRequest { 
                        SkipSaveLocalStorage = true,
                        Item = file,
                        Stream = reader,
                        User = user
                    });
                    var doc = new DocumentInfo
                    {
                        Description = file.Name,
                        DirectoryId = parentDirId,
                        FileId = file.Id,
                        MimeType = file.MimeType,
                        OwnerId = user.Id,
                        Size = reader.Length,
                        Name = file.Name
                    };

                    var createdDoc = _documentService.Save(new SaveDocumentInfoRequest
                    {
                        User = user,
                        Documents =
                        [
                            doc
                        ]
                    }).FirstOrDefault();
                    // A missing result stops the loop; the exception reaches Handle's catch, which
                    // marks the task as Error.
                    if (createdDoc == null)
                    {
                        throw new Exception($"Cannot save document by fileId: {file.Id}");
                    }
                    
                    var userAction = new UserActionData
                    {
                        UserId = user?.Id ?? -1,
                        Type = UserActionType.AddDocument,
                        Date = DateTime.UtcNow,
                        EntityId = createdDoc.Id,
                        EntityType = EntityTypes.Document,
                        Obj = new DocumentUserActionJson
                        {
                            Name = name,
                            Document = new DocumentInfo { Id = createdDoc.Id, Name = createdDoc.Name },
                            Context = user?.ApiContext,
                            ArchiveName = archiveDoc.Name,
                            ArchiveId = archiveDoc.Id,
                        },
                    }; 
                    var userActionParentDirectory = userAction.Clone();
                    userActionParentDirectory.EntityId = parentDirId;
                    userActionParentDirectory.EntityType = EntityTypes.Directory;
                    userActionParentDirectory.IsAdditional = true;
                    _actionService.Save([
                        userAction,
                        userActionParentDirectory
                    ]);
                    

                }
            }
        }


        /// <summary>
        /// Mirrors extracted folders into storage depth-first. Each disk folder becomes a directory
        /// under parentDirId with the parent's color, icon, order and notification flag, and its
        /// subfolders are processed before its files. If the parent id is not found, an error is
        /// logged, nothing below it is created, and Handle carries on.
        /// </summary>
        private void SaveDirectories(string[] directories, long parentDirId, Contracts.Models.User user, DocumentInfo archiveDoc)
        {
            var parentDirectory = _directoryService.GetDirectory(parentDirId);
            if (parentDirectory == null)
            {
                _logger.LogError("Not find directory by id ={ParentDirId}", parentDirId);
                return;
            }
            foreach (var dir in directories)
            {
                var dirName = Path.GetFileName(dir);
                var newDir = _directoryService.AddDirectory(new DocumentDirectoryDto
                {
                    CustomerId = user.CustomerId,
                    Name = dirName,
                    Color = parentDirectory.Color,
                    Description = dirName + " folder",
                    IconId = parentDirectory.IconId,
                    Order = parentDirectory.Order,
                    ParentId = parentDirId,
                    AuthorId = user.Id,
                    OwnerId = user.Id,
                    SendNotification = parentDirectory.SendNotification
                });
                
                var userAction = new UserActionData
                {
                    UserId = user?.Id ?? -1,
                    Type = UserActionType.AddDirectory,
                    Date = DateTime.UtcNow,
                    EntityType = EntityTypes.Directory,
                    EntityId = newDir.Id,
                    CustomerId = user.CustomerId,
                    Obj = new DirectoryUserActionJson
                    {
                        Name = newDir.Name,
                        DirectoryId = newDir.Id,
                        ParentId = parentDirectory.Id,
                        ParentName = parentDirectory.Name,
                        Context = user?.ApiContext,
                        ArchiveId = archiveDoc.Id,
                        ArchiveName = archiveDoc.Name
                    }
                }; 
                // The clone keeps entity type Directory from the original and only switches the id
                // to the parent, marked additional.
                var userActionParentDirAction = userAction.Clone();
                userActionParentDirAction.EntityId = parentDirectory.Id;
                userActionParentDirAction.IsAdditional = true;
                _actionService.Save([
                    userAction,
                    userActionParentDirAction
                ]);

                // These calls return full paths, so the recursion and SaveFiles open them
                // directly; each call is skipped when FastAny reports an empty array.
                var nestedDirectories = Directory.GetDirectories(dir);
                var nestedFiles = Directory.GetFiles(dir);
                
                if (nestedDirectories.FastAny())
                {
                    SaveDirectories(nestedDirectories, newDir.Id, user, archiveDoc);
                }
                if (nestedFiles.FastAny())
                {
                    SaveFiles(nestedFiles, newDir.Id, user, archiveDoc);
                }
            }
        }

        /// <summary>
        /// Every character in Path.GetInvalidFileNameChars becomes an underscore, so a/b.zip
        /// becomes a_b.zip; which characters count as invalid depends on the platform.
        /// </summary>
        private static string ReplaceInvalidChars(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
        
        /// <summary>
        /// Writes the document's stream into the folder current and returns the written path, or
        /// null when the file service returns no file.
        /// </summary>
        private string CopyDocument(DocumentInfo documentInfo, string current)
        {
            var file = _fileService.Get(documentInfo);
            if (file != null)
            {
                var name = ReplaceInvalidChars(documentInfo.Name).TruncateFileName(200);
                var destPath = Path.Combine(current, name);
                var i = 0;
                // Tries the plain name first, then Copy-0-name, Copy-1-name and so on until one is
                // unused. CreateNew then throws rather than overwrite if the path appears in
                // between.
                while (File.Exists(destPath))
                {
                    destPath = Path.Combine(current, $"Copy-{i}-{name}");
                    i++;
                }
                using (var writer = new FileStream(destPath, FileMode.CreateNew))
                {
                    // With a null stream the file is still created empty and its path is returned.
                    if (file.Stream != null)
                    {
                        file.Stream.CopyTo(writer);
                        writer.Flush(true);
                    }
                    writer.Close();
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("End copy document:{DocumentInfoId}", documentInfo.Id);
                }
                return destPath;
            }
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Document not found:{DocumentInfoId}", documentInfo.Id);
            }
            return null;
        }

        /// <summary>
        /// Returns quota size minus used memory, clamped at 0, or -1 if the metrics, the quota size
        /// or the used memory is missing. A quota of 1000 with 400 used gives 600; with 1200 used
        /// it gives 0.
        /// </summary>
        private long GetUserAvailableSpaceByQuota(Contracts.Models.User user)
        {
            var metrics = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
            if (metrics?.Quota?.Size is null || metrics.Metrics?.UsedMemory is null) return -1;
            var available = metrics.Quota.Size - metrics.Metrics.UsedMemory;
            return available < 0 ? 0 : available;
        }
    }
}
