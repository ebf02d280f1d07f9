/*
 * Builds a zip archive of a stored directory, or of selected documents and subdirectories within
 * it, for a queued user task, and stores that zip as a new document. Handle checks the directory
 * and the user's read rights and picks a destination. It then has Process copy the permitted files
 * into a GUID-named temporary tree, which ZipDir compresses and saves through the file and
 * document services. FillUserActions and its helpers record audit entries, which are stamped with
 * the archive's name and id once it exists. Every outcome is reported by saving the task's status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Processing.Handlers
{
    public sealed class CreateArchiveDirectoryMessageHandler : IMessageHandler<CreateArchiveDirectoryMessage>
    {
        private readonly IFileService _fileService;

        private readonly IDocumentService _documentService;

        private readonly IDirectoryService _directoryService;

        private readonly IUserActionService _userActionService;

        private readonly ITaskRepository _taskRepository;

        private readonly IDocumentRepository _documentRepository;

        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

        private readonly ILogger _logger;

        /// <summary>
        /// Temporary root, fetched once per handler instance; each message works in its own
        /// GUID-named subfolder and sibling zip file beneath it, so concurrent messages do not
        /// share paths.
        /// </summary>
        private readonly string _folder;

        public CreateArchiveDirectoryMessageHandler(
            IFileService fileService,
            IDocumentRepository documentRepository,
            IDirectoryService directoryService,
            IDocumentService documentService,
            ITaskRepository taskRepository,
            IDocumentDirectoryRepository documentDirectoryRepository,
            ILogger<CreateArchiveDirectoryMessageHandler> logger,
            IUserActionService userActionService)
        {
            _fileService = fileService;
            _directoryService = directoryService;
            _documentService = documentService;
            _userActionService = userActionService;
            _taskRepository = taskRepository;
            _documentRepository = documentRepository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _logger = logger;
            _folder = TempFileHelpers.GetTempDir();
        }

        /// <summary>
        /// Each early exit marks the task as Error and returns without throwing, while unexpected
        /// exceptions also mark it Error but are rethrown. The task is saved as InProgress before
        /// any lookup, so a failure is always recorded against a task that already shows as
        /// started.
        /// </summary>
        public void Handle(CreateArchiveDirectoryMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start CreateArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
            }

            UserTask task = message.Task;
            UserTaskUpdate(task, UserTaskStatus.InProgress);
            // GetByIds is given a single id, so FirstOrDefault yields either that directory or
            // null when it is missing.
            DocumentDirectory directory = _documentDirectoryRepository.GetByIds([message.DirectoryId]).FirstOrDefault();
            if (directory is null)
            {
                _logger.LogError("Directory {MessageDirectoryId} does not exists", message.DirectoryId);

                UserTaskUpdate(task, UserTaskStatus.Error);

                return;
            }

            if (!_directoryService.HasRightsToDirectory(directory.Id, message.User, AccessType.Read))
            {
                _logger.LogError("User {UserId} does not have access rights to directory {DirectoryId}", message.User.Id, directory.Id);

                UserTaskUpdate(task, UserTaskStatus.Error);

                return;
            }

            // A zero destination is resolved here and written back into the message, because
            // ZipDir and AddAdditionalUserActions later read message.DestDirId. With filters the
            // archive goes into the source directory itself; without filters it goes into the
            // parent. A root directory with no filters has no parent, so the task fails.
            if (message.DestDirId == 0)
            {
                if (message.DocumentIds.FastAny() || message.SubDirectoryIds.FastAny())

                {
                    message.DestDirId = directory.Id;
                }
                else if (directory.ParentId is not null)
                {
                    message.DestDirId = directory.ParentId.Value;
                }
                else
                {
                    _logger.LogError("Destination directory not specified");

                    UserTaskUpdate(task, UserTaskStatus.Error);

                    return;
                }
            }

            // The folder and the zip share the GUID, for example "<temp>/<guid>" and
            // "<temp>/<guid>.zip". The zip lives beside the folder, not inside it, so compressing
            // the folder cannot include the archive.
            string guid = Guid.NewGuid().ToString();
            string tempDir = Path.Combine(_folder, guid);
            string tempFile = tempDir + ".zip";
            try
            {
                Directory.CreateDirectory(tempDir);

                (List<DocumentInfo> documents, List<DocumentDirectory> subDirectories) = Process(directory, message.User, tempDir, message.DocumentIds, message.SubDirectoryIds);

                // Keyed by id so that FillUserActions can look up each requested id, and silently
                // skip those that Process filtered out.
                Dictionary<long, DocumentInfo> documentsDic = documents.ToDictionary(x => x.Id);
                Dictionary<long, DocumentDirectory> subDirectoriesDic = subDirectories.ToDictionary(x => x.Id);

                // The destination is checked only after the files have been copied; returning here
                // still runs the finally block, which removes the temporary folder.
                DocumentDirectoryDataModel destDirectiry = _directoryService.GetDirectory(message.DestDirId);
                if (destDirectiry is null)
                {
                    _logger.LogError("Destination directory {MessageDestDirId} does not exist", message.DestDirId);

                    UserTaskUpdate(task, UserTaskStatus.Error);

                    return;
                }

                // baseActions holds one primary entry per archived item, and actions holds those
                // same entries plus every additional copy derived from them.
                List<UserActionData> baseActions = [];
                List<UserActionData> actions = [];
                FillUserActions(message, documentsDic, subDirectoriesDic, directory, destDirectiry, actions, baseActions);

                // The zip name uses the directory's name for public directories and the directory
                // type's name otherwise, followed by a UTC timestamp in the sortable "s" format.
                var nameDir = GetNameDir(directory);
                var fileName = $"disk_{nameDir}_{DateTime.UtcNow:s}.zip";
                var zipFile = ZipDir(message, tempDir, tempFile, task, fileName);

                // Each primary entry gets one more additional copy typed as Document. No id is
                // passed, so AddUserActions falls back to the clone's own Id.
                foreach (UserActionData a in baseActions)
                {
                    AddUserActions(a, actions, EntityTypes.Document);
                }

                // The archive's id only becomes known after ZipDir returns, so the archive name
                // and id are stamped onto every collected payload here instead of when the entries
                // are built.
                actions.ForEach(x =>
                {
                    if (x.Obj is DirectoryUserActionJson directoryUserAction)
                    {
                        directoryUserAction.ArchiveName = fileName;
                        directoryUserAction.ArchiveId = zipFile.Id;
                    }
                    else if (x.Obj is DocumentUserActionJson documentUserAction)
                    {
                        documentUserAction.ArchiveName = fileName;
                        documentUserAction.ArchiveId = zipFile.Id;
                    }
                });

                // The task is saved as Done before the user actions are written. An exception from
                // Save still reaches the catch below, which saves the task as Error.
                UserTaskUpdate(task, UserTaskStatus.Done);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("End Archive directory {MessageDirectoryId} to {TaskId}", message.DirectoryId,
                        message.Task.Id);
                }

                if (actions.FastAny())
                {
                    _userActionService.Save(actions);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{ExMessage}", ex.Message);
                UserTaskUpdate(task, UserTaskStatus.Error);
                throw;
            }
            finally
            {
                // Runs on success, early return and exception alike. The recursive delete removes
                // the copied tree, and the zip is deleted only if it was created.
                Directory.Delete(tempDir, true);
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger?.LogInformation("Finish CreateArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
            }
        }

        /// <summary>
        /// A null status or percent leaves that field unchanged, and the task is saved on every
        /// call, so each status change is persisted immediately.
        /// </summary>
        private void UserTaskUpdate(UserTask task, UserTaskStatus? status, double? percent = null)
        {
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

        private static string GetNameDir(DocumentDirectory directory)
        {
            // Only public directories expose their own name in the archive name. Other types are
            // named by their enum value, for example "Personal" instead of the user's folder name.
            return directory.Type == DirectoryType.Public ? directory.Name : directory.Type.ToString();
        }

        /// <summary>
        /// Mirrors the three selection modes used by Process. A whole-directory download yields one
        /// primary entry. A filtered download yields one primary entry per requested id that
        /// survived Process's parent and rights filtering.
        /// </summary>
        private static void FillUserActions(
            CreateArchiveDirectoryMessage message,
            Dictionary<long, DocumentInfo> documentsDic,
            Dictionary<long, DocumentDirectory> subDirectoriesDic,
            DocumentDirectory directory,
            DocumentDirectoryDataModel destDirectiry,
            List<UserActionData> actions
            , List<UserActionData> baseActions)

        {
            // With no filters the directory itself is the downloaded entity, and its parent drives
            // the additional entries.
            if (!message.DocumentIds.FastAny() && !message.SubDirectoryIds.FastAny())
            {
                var action = new UserActionData
                {
                    UserId = message.User?.Id ?? -1,
                    Date = DateTime.UtcNow,
                    Type = UserActionType.APIDirDownload,
                    EntityType = EntityTypes.Directory,
                    EntityId = directory.Id,
                    CustomerId = message.User?.CustomerId,
                    Obj = new DirectoryUserActionJson
                    {
                        Context = message.User?.ApiContext,
                        DirectoryId = directory.Id,
                        Name = directory.Name,
                        ToDirectoryName = destDirectiry.Name,
                        ToDirectoryId = destDirectiry.Id
                    }
                };

                actions.Add(action);
                baseActions.Add(action);
                AddAdditionalUserActions(message, directory.ParentId, action, actions);

                return;
            }

            // Requested subdirectory ids are iterated in message order. Ids that are missing from
            // the dictionary belonged to another parent or were not readable, so they produce no
            // entry.
            if (message.SubDirectoryIds.FastAny())
            {
                foreach (long messageSubDirectoryId in message.SubDirectoryIds)
                {
                    if (subDirectoriesDic.TryGetValue(messageSubDirectoryId, out DocumentDirectory subDirectory))
                    {
                        var action = new UserActionData
                        {
                            UserId = message.User?.Id ?? -1,
                            Date = DateTime.UtcNow,
                            Type = UserActionType.APIDirDownload,
                            EntityType = EntityTypes.Directory,
                            EntityId = messageSubDirectoryId,
                            CustomerId = message.User?.CustomerId,
                            Obj = new DirectoryUserActionJson
                            {
                                Context = message.User?.ApiContext,
                                DirectoryId = subDirectory.Id,
                                Name = subDirectory.Name,
                                ToDirectoryName = destDirectiry.Name,
                                ToDirectoryId = destDirectiry.Id
                            }
                        };

                        actions.Add(action);
                        baseActions.Add(action);
                        AddAdditionalUserActions(message, subDirectory.ParentId, action, actions);
                    }
                }
            }

            // Document entries carry a reduced DocumentInfo holding only name and id, and their
            // additional entries use the document's own directory.
            if (message.DocumentIds.FastAny())
            {

                foreach (long messageDocumentId in message.DocumentIds)
                {
                    if (documentsDic.TryGetValue(messageDocumentId, out DocumentInfo documentInfo))
                    {
                        var action = new UserActionData
                        {
                            UserId = message.User?.Id ?? -1,
                            Date = DateTime.UtcNow,
                            Type = UserActionType.APIFileDownload,
                            EntityType = EntityTypes.Document,
                            EntityId = +messageDocumentId,
                            CustomerId = message.User?.CustomerId,
                            Obj = new DocumentUserActionJson
                            {
                                Context = message.User?.ApiContext,
                                Document = new DocumentInfo { Name = documentInfo.Name, Id = documentInfo.Id },
                                ToDirectoryName = destDirectiry.Name,
                                ToDirectoryId = destDirectiry.Id
                            }
                        };

                        actions.Add(action);
                        baseActions.Add(action);
                        AddAdditionalUserActions(message, documentInfo.DirectoryId, action, actions);
                    }
                }
            }
        }

        /// <summary>
        /// Adds additional Directory-typed copies for the source location and the destination. For
        /// example, parent 5 with destination 5 adds one copy for 5; parent 5 with destination 9
        /// adds copies for 5 and 9; no parent with destination 9 adds one copy for 9.
        /// </summary>
        private static void AddAdditionalUserActions(
            CreateArchiveDirectoryMessage message,
            long? directory,
            UserActionData baseAction,
            List<UserActionData> actions)
        {
            if (directory.HasValue)
            {
                AddUserActions(baseAction, actions, EntityTypes.Directory, directory.Value);
            }

            if (!directory.HasValue || directory.Value != message.DestDirId && message.DestDirId != 0)
            {
                AddUserActions(baseAction, actions, EntityTypes.Directory, message.DestDirId);
            }
        }

        /// <summary>
        /// Clones the primary entry and retargets it. When no entity id is given, the clone's own
        /// Id is used, and every clone is flagged as additional.
        /// </summary>
        private static void AddUserActions(
            UserActionData baseAction,
            List<UserActionData> actions,
            EntityTypes entityType,
            long? entityId = null)
        {
            var action = baseAction.Clone();
            action.EntityId = entityId ?? action.Id;
            action.EntityType = entityType;
            action.IsAdditional = true;

            actions.Add(action);
        }

        /// <summary>
        /// Compresses the temporary tree, stores the zip as a private file in the destination
        /// directory owned by the requesting user, and registers a matching document record. It
        /// also links the stored file to the task and returns the saved document, whose Id becomes
        /// the ArchiveId.
        /// </summary>
        private DocumentInfo ZipDir(
            CreateArchiveDirectoryMessage message,
            string rootPath,
            string zipPath,
            UserTask messageTask,
            string fileName)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start zip directory {RootPath} to {ZipPath}", rootPath, zipPath);
            }

            // CreateFromDirectory does not include rootPath's own name, so the archive's top level
            // is the folder Process created from the directory name.
            ZipFile.CreateFromDirectory(rootPath, zipPath);

            // The stream stays open until ZipDir returns, supplying both the size and the content
            // for the file service. It is therefore closed before the finally block in Handle
            // deletes the zip.
            using var file = new FileStream(zipPath, FileMode.Open);

            var fileMessage = new FileEntity
            {
                AccessModifier = (int)FileAccessModifier.Private,
                DirectoryId = message.DestDirId,
                MimeType = "application/zip",
                Name = fileName,
                Size = file.Length,
                OwnerId = message.User.Id
            };

            FileEntity item = _fileService.Save(new SaveFileServiceRequest
            {
                SkipSaveLocalStorage = true,
                Item = fileMessage,
                Stream = file
            });

            var doc = new DocumentInfo
            {
                Description = fileMessage.Name,
                DirectoryId = message.DestDirId,
                FileId = fileMessage.Id,
                MimeType = fileMessage.MimeType,
                OwnerId = message.User.Id,
                Size = file.Length,
                Name = fileMessage.Name
            };

            // One document is submitted, so First returns its saved counterpart.
            DocumentInfo saveMessageDocument = _documentService.Save(
                new SaveDocumentInfoRequest
                {
                    User = message.User,
                    Documents = [doc]
                }).First();

            // Links the stored zip file to the task and its user, so the task's result can be
            // found from the task record.
            _taskRepository.AddLink(new TaskLinked
            {
                FileId = item.Id,
                TaskId = messageTask.Id,
                UserId = messageTask.UserId
            });

            return saveMessageDocument;
        }

        public static string ReplaceInvalidChars(string filename)
        {
            // Splits on every character the platform forbids in file names and rejoins with
            // underscores, so "a/b" becomes "a_b" and "a//b" becomes "a__b". Null or empty input
            // gives an empty string.
            return string.IsNullOrEmpty(filename) ? string.Empty : string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Recursively copies a directory's readable contents into rootPath/&lt;sanitized name&gt;.
        /// Only the top-level call receives filters; nested calls pass null and so copy everything
        /// readable. The returned lists describe only this level, and Handle uses them for audit
        /// entries, while the lists returned by nested calls are ignored.
        /// </summary>
        private (List<DocumentInfo>, List<DocumentDirectory>) Process(
            DocumentDirectory directory,
            User user,
            string rootPath,
            List<long> documentIds,
            List<long> subDirectoryIds)
        {
            List<DocumentInfo> documents = [];
            List<DocumentDirectory> subDirectories = [];
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Start archive directory:{DirectoryId} to:{RootPath}; docs filter count:{DocumentIdsCount}; folders filter count:{Count}",
                    directory.Id, rootPath, documentIds?.Count ?? 0, subDirectoryIds?.Count ?? 0);
            }

            try
            {
                // With no filters the directory's documents and its direct child directories are
                // loaded. With filters, requested items whose parent is not this directory are
                // dropped.
                if (!documentIds.FastAny() && !subDirectoryIds.FastAny())
                {
                    documents = _documentRepository.GetShort(directory.Id);

                    subDirectories = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory { Ids = [directory.Id], OnlyChildren = true });
                }
                else
                {
                    if (documentIds.FastAny())
                    {
                        documents = _documentRepository.GetShort(documentIds)
                            .Where(doc => doc.DirectoryId == directory.Id).ToList();
                    }

                    if (subDirectoryIds.FastAny())
                    {
                        subDirectories = _documentDirectoryRepository.GetByIds(subDirectoryIds)
                            .Where(subDir => subDir.ParentId == directory.Id).ToList();
                    }
                }

                // Keeps only documents that the user may read and whose type passes IsNotLabel.
                // Because this reassignment also feeds FillUserActions, filtered-out documents get
                // no audit entry.
                if (documents.FastAny())
                {
                    List<long> idsDoc = documents.Select(doc => doc.Id).ToList();
                    HashSet<long> allowed = _documentService.HasRightsToDocuments(user, AccessType.Read, idsDoc)
                        .ToHashSet();

                    documents = documents.Where(doc => doc.Type.IsNotLabel() && allowed.Contains(doc.Id)).ToList();
                }

                // Subdirectories the user cannot read are dropped entirely, so none of their
                // contents are visited.
                if (subDirectories.FastAny())
                {
                    List<long> ids = subDirectories.Select(subDir => subDir.Id).ToList();
                    HashSet<long> allowed = _directoryService.HasRightsToDirectories(ids, user, AccessType.Read)
                        .ToHashSet();
                    subDirectories = subDirectories.Where(subDir => allowed.Contains(subDir.Id)).ToList();
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Found documents {DocumentsCount} and subDirectories {SubDirectoriesCount} for archive directory:{DirectoryId} to:{RootPath}",
                        documents.Count, subDirectories.Count, directory.Id, rootPath);
                }

                // Names are sanitized and limited to 200 by TruncateFileName. A bare "." or ".."
                // would refer to the current or parent folder, so it becomes "_" or "__".
                string parentName = ReplaceInvalidChars(directory.Name).TruncateFileName(200);
                if (parentName is "." or "..")
                {
                    parentName = parentName.Replace('.', '_');
                }

                string parentFolder = Path.Combine(rootPath, parentName);

                // An existing folder is reused, so two sibling subdirectories whose sanitized
                // names coincide are merged into one folder.
                if (!Directory.Exists(parentFolder))
                {
                    Directory.CreateDirectory(parentFolder);
                }

                if (subDirectories.FastAny() || documents.FastAny())
                {
                    // Subdirectories are processed one after another before this level's
                    // documents, and any exception in them propagates up through the catch below.
                    foreach (DocumentDirectory subDirectory in subDirectories)
                    {
                        Process(subDirectory, user, parentFolder, null, null);
                    }

                    var nameLock = new object();
                    // Documents at this level are copied in parallel. nameLock is local to this
                    // call, which is enough because sibling calls run sequentially.
                    Parallel.ForEach(documents, documentInfo =>
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Start copy document:{DocumentInfoId}", documentInfo.Id);
                        }

                        // A null result means the file content could not be obtained; that
                        // document is logged and skipped, but it still counts in the returned
                        // list.
                        FileResult file = _fileService.Get(documentInfo);
                        if (file is not null)
                        {
                            using var sourceStream = file.Stream;
                            string documentName = ReplaceInvalidChars(documentInfo.Name).TruncateFileName(200);
                            string path = Path.Combine(parentFolder, documentName);
                            var index = 0;
                            FileStream fileStream;
                            // The free name is picked and the file created under a lock, so two
                            // threads never choose the same name.
                            lock (nameLock)
                            {
                                while (File.Exists(path))
                                {
                                    // Collisions append a counter after the whole name, extension
                                    // included. For example, a second "report.pdf" becomes
                                    // "report.pdf-Copy-1" and a third becomes "report.pdf-Copy-2".
                                    path = Path.Combine(parentFolder, $"{documentName}-Copy-{++index}");
                                }

                                fileStream = new FileStream(path, FileMode.CreateNew);
                            }

                            // The copy runs outside the lock, so large files are written
                            // concurrently. Flush(true) pushes the data to disk before the stream
                            // is closed and the folder is later zipped.
                            using (fileStream)
                            {
                                if (file.Stream != null)
                                {
                                    file.Stream.CopyTo(fileStream);
                                    fileStream.Flush(true);
                                }
                            }

                            if (_logger.IsEnabled(LogLevel.Information))
                            {
                                _logger.LogInformation("End copy document:{DocumentInfoId}", documentInfo.Id);
                            }
                        }
                        else if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Document not found:{DocumentInfoId}", documentInfo.Id);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The failing directory is logged at every recursion level on the way up before
                // the exception is rethrown to Handle.
                _logger.LogError(ex, "Can not archive directory {DirectoryId}", directory.Id);
                throw;
            }

            return (documents, subDirectories);
        }
    }
}
