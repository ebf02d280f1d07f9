/*
 * Moves or copies one user's documents to another user, under a directory named after the source
 * user inside the target user's MyDocument root. Handle loads the task and the migration record
 * and works out which documents an earlier run already migrated. It then walks the source tree
 * once to mirror its directories and build an ordered plan of documents, and migrates that plan
 * one document at a time. The task object travels in a MigrationContext and is saved to the
 * repository and the task cache after each status or progress change. Each document's outcome goes
 * to a history repository, which a resumed run reads to skip finished work; at the end the task is
 * completed or failed, audited, and may publish a follow-up message.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;
using System.IO;
namespace Storage.Server.Processing.Handlers.UserData;

public sealed class MigrateUserDataMessageHandler(
    ITaskRepository taskRepository,
    IUserDataMigrationsRepository userDataMigrationsRepository,
    IUserDataFileMigrationHistoryRepository historyRepository,
    IUserRepository userRepository,
    IDocumentDirectoryRepository documentDirectoryRepository,
    IDocumentRepository documentRepository,
    IFileRepository fileRepository,
    IDocumentService documentService,
    IFileService fileService,
    ISingleRmqBus bus,
    IUserDataMigrationTaskCacheService taskCacheService,
    IBellNotificationsService bellNotificationsService,
    IUserActionService userActionService,
    ILoggerFactory loggerFactory)
    : IMessageHandler<MigrateUserDataMessage>
{
    private readonly ILogger<MigrateUserDataMessageHandler> _logger = loggerFactory.CreateLogger<MigrateUserDataMessageHandler>();

    /// <summary>
    /// Completed or failed tasks return without doing any work. Any exception that escapes the
    /// migration marks the task Error before it is rethrown, so a later run for the same task
    /// resumes with a skip set.
    /// </summary>
    public void Handle(MigrateUserDataMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var task = taskRepository.Get(message.DataMigrationTaskId);
        var migration = userDataMigrationsRepository.GetById(message.MigrationRecordId);

        if (IsAlreadyCompleted(task))
        {
            return;
        }

        // The skip set is resolved before the try block, so a failure while reading the history or
        // saving InitialEnqueue is not passed to FailTask.
        var skipSet = ResolveSkipSet(task, migration);

        try
        {
            ProcessMigration(task, migration, skipSet, message.Context);
        }
        catch (Exception ex)
        {
            FailTask(task, migration, ex);
            // FailTask records Error and the end time first; the rethrow then lets the exception
            // reach the message-handling caller.
            throw;
        }
    }

    /// <summary>
    /// Only these two final statuses short-circuit; Error and InitialEnqueue fall through so the
    /// task can resume.
    /// </summary>
    private static bool IsAlreadyCompleted(UserTask task) => task.Status is UserTaskStatus.Completed or UserTaskStatus.Failed;

    /// <summary>
    /// The first run marks the task InitialEnqueue and skips nothing; a later run that finds that
    /// status or Error skips every document the history already records as migrated, which lets a
    /// resumed task avoid moving or copying them twice.
    /// </summary>
    private HashSet<long> ResolveSkipSet(UserTask task, UserDataMigrationModel migration)
    {
        if (task.Status is UserTaskStatus.InitialEnqueue or UserTaskStatus.Error)
        {
            return [.. historyRepository.GetSuccessfulDocumentIds(migration.ProcessTaskId)];
        }

        // The status is saved to both the repository and the cache, so a failure from here on
        // leaves a status that the next run treats as a resume.
        task.Status = UserTaskStatus.InitialEnqueue;
        taskRepository.Save(task);
        taskCacheService.UpdateTask(task);

        return [];
    }

    private void ProcessMigration(
        UserTask task,
        UserDataMigrationModel migration,
        HashSet<long> skipSet,
        ApiContext apiContext)
    {
        var fromUser = userRepository.Get(migration.FromUserId);
        var toUser = userRepository.Get(migration.ToUserId);

        // This check runs before the root lookup, whose error message dereferences fromUser.Id.
        EnsureUsersExist(fromUser, toUser, migration);

        var fromRoot = GetUserDocumentRoot(fromUser)
            ?? throw new InvalidOperationException($"MyDocument root not found for user {fromUser.Id}");

        // ActorUser is loaded without a null check; the audit entry reads its CustomerId through a
        // null-conditional.
        var context = new MigrationContext
        {
            Task = task,
            Migration = migration,
            ActorUser = userRepository.Get(migration.ActorUserId),
            FromUser = fromUser,
            ToUser = toUser,
            SkipSet = skipSet,
            Context = apiContext
        };

        MigrateFromRoot(context, fromUser, fromRoot);
    }

    private static void EnsureUsersExist(User? fromUser, User? toUser, UserDataMigrationModel migration)
    {
        if (fromUser == null)
        {
            throw new InvalidOperationException($"Source user not found: id={migration.FromUserId}");
        }

        if (toUser == null)
        {
            throw new InvalidOperationException($"Target user not found: id={migration.ToUserId}");
        }
    }

    private DocumentDirectory? GetUserDocumentRoot(User user) => documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
    {
        Type = DirectoryType.MyDocument,
        User = user
    }).FirstOrDefault();

    private DocumentDirectory GetOrCreateWrapperDirectory(User fromUser, User toUser)
    {
        // A missing target root throws before planning, so no directories are created for the
        // target user.
        var targetRoot = GetUserDocumentRoot(toUser)
            ?? throw new InvalidOperationException($"MyDocument root not found for user {toUser.Id}");

        // The Name is used when there is no contact or the contact gives no short name.
        var wrapperName = fromUser.Contact?.GetShortName() ?? fromUser.Name;

        // A resumed run calls GetOrAdd again with CopyRules.Rename, and the Id and Name this call
        // returns are what get stored in the context.
        return documentService.GetOrAdd(targetRoot.Id, new DocumentDirectory
        {
            Name = wrapperName,
            AuthorId = toUser.Id,
            OwnerId = toUser.Id,
            CustomerId = toUser.CustomerId
        }, CopyRules.Rename);
    }

    private void MigrateFromRoot(MigrationContext context, User fromUser, DocumentDirectory fromRoot)
    {
        var wrapper = GetOrCreateWrapperDirectory(fromUser, context.ToUser);
        context.WrapperDirectoryId = wrapper.Id;
        context.WrapperDirectoryName = wrapper.Name;

        var plan = new List<(DocumentInfo Document, long TargetDirectoryId)>();
        // Planning runs before any document is touched and already creates the mirrored target
        // directories. The totals below therefore cover the whole tree, including documents a
        // resumed run will skip.
        BuildPlan(fromRoot.Id, wrapper.Id, context.ToUser, plan);

        context.Migration.TotalFiles = plan.Count;
        context.Migration.TotalBytes = plan.Sum(x => x.Document.Size);

        userDataMigrationsRepository.UpdateTotals(
            context.Migration.ProcessTaskId,
            context.Migration.TotalFiles,
            context.Migration.TotalBytes);

        var hasErrors = MigratePlan(context, plan);

        // CancelTask has already saved the Cancelled status and the end time, so completion,
        // audit, notification and the follow-up message are all skipped.
        if (context.Task.Status == UserTaskStatus.Cancelled)
        {
            return;
        }

        CompleteTask(context, hasErrors);
    }

    private bool MigratePlan(MigrationContext context, List<(DocumentInfo Document, long TargetDirectoryId)> plan)
    {
        var totalBytes = plan.Sum(x => x.Document.Size);
        // Starting from the bytes of skipped documents keeps the percentage continuous across
        // runs. With 1000 bytes in total, 300 already migrated and a 200-byte document migrated
        // now, progress reaches 500 bytes, which is 50%.
        var migratedBytes = GetAlreadyMigratedBytes(plan, context.SkipSet);
        var hasErrors = false;

        // A failed document does not stop the loop; only cancellation ends it early, and in that
        // case CompleteTask does not run afterwards.
        foreach (var item in plan)
        {
            var (shouldContinue, bytesProcessed, hasItemError) = TryMigratePlanItem(context, item);

            if (!shouldContinue)
            {
                break;
            }

            // A failed document adds 0 bytes, so the percent can stay below 100 until CompleteTask
            // sets it.
            migratedBytes += bytesProcessed;
            hasErrors |= hasItemError;
            // Progress is saved to the repository and the cache after every plan item, skipped
            // ones included.
            UpdateProgress(context.Task, migratedBytes, totalBytes);
        }

        return hasErrors;
    }

    private static long GetAlreadyMigratedBytes(
        List<(DocumentInfo Document, long TargetDirectoryId)> plan,
        HashSet<long> skipSet)
    {
        if (skipSet.Count == 0)
        {
            return 0L;
        }

        return plan.Where(x => skipSet.Contains(x.Document.Id)).Sum(x => x.Document.Size);
    }

    private (bool ShouldContinue, long BytesProcessed, bool Error) TryMigratePlanItem(
        MigrationContext context,
        (DocumentInfo Document, long TargetDirectoryId) item)
    {
        // Cancellation is read from the task cache rather than the in-memory task. It is checked
        // before every item, skipped ones too, so a cancel takes effect between documents.
        if (IsCancelled(context.Task))
        {
            CancelTask(context);

            return (false, 0L, false);
        }

        if (context.SkipSet.Contains(item.Document.Id))
        {
            return (true, 0L, false);
        }

        var success = MigrateDocumentSafe(context, item.Document, item.TargetDirectoryId);

        // On success the document's size is counted; on failure it counts 0 bytes and sets the
        // error flag, and the loop still continues.
        return (true, success ? item.Document.Size : 0L, !success);
    }

    private void FailTask(UserTask task, UserDataMigrationModel migration, Exception exception)
    {
        task.Status = UserTaskStatus.Error;
        taskRepository.Save(task);
        taskCacheService.UpdateTask(task);

        userDataMigrationsRepository.SetEndTime(migration.ProcessTaskId, DateTime.UtcNow);

        _logger.LogError(exception, "Migrate user data task {TaskId} error: {Message}", task.Id, exception.Message);
    }

    private bool IsCancelled(UserTask task) => taskCacheService.GetTask(task.Id).Status == UserTaskStatus.Cancelled;

    private void CancelTask(MigrationContext context)
    {
        context.Task.Status = UserTaskStatus.Cancelled;
        taskRepository.Save(context.Task);
        taskCacheService.UpdateTask(context.Task);
        userDataMigrationsRepository.SetEndTime(
            context.Migration.ProcessTaskId,
            DateTime.UtcNow);
    }

    private void UpdateProgress(UserTask task, long migratedBytes, long totalBytes)
    {
        // With 1 of 3 bytes migrated this gives 33.33. An empty plan, or one holding only
        // zero-size documents, gives 100 instead of dividing by zero.
        task.Percent = totalBytes > 0
            ? Math.Round(100.0 * migratedBytes / totalBytes, 2)
            : 100.0;

        taskRepository.Save(task);
        taskCacheService.UpdateTask(task);
    }

    private void CompleteTask(MigrationContext context, bool hasErrors)
    {
        var task = context.Task;
        var migration = context.Migration;

        // A single failed document makes the whole task Failed, while the documents that succeeded
        // stay migrated.
        task.Status = hasErrors
            ? UserTaskStatus.Failed
            : UserTaskStatus.Completed;
        task.Percent = 100.0;
        taskRepository.Save(task);
        taskCacheService.UpdateTask(task);

        userDataMigrationsRepository.SetEndTime(migration.ProcessTaskId, DateTime.UtcNow);

        // The audit entry is written for both outcomes, but the recipient is notified only on
        // success.
        LogMigrationAudit(context, migration);

        if (!hasErrors)
        {
            NotifyRecipient(context, migration);
        }

        // The follow-up message is published whenever a next task is set, whether the task ended
        // Completed or Failed.
        if (migration.NextUserTaskId.HasValue)
        {
            bus.Publish(new UserDataMigrationCompletedMessage
            {
                DataMigrationTaskId = task.Id,
                NextUserTaskId = migration.NextUserTaskId.Value,
                ActorUserId = migration.ActorUserId,
                Context = context.Context
            });
        }
    }

    private void NotifyRecipient(MigrationContext context, UserDataMigrationModel migration)
    {
        // Points the recipient at the wrapper directory that was recorded in the context.
        bellNotificationsService.SaveUserDataMigrationNotification(new UserDataMigrationNotificationRequest
        {
            FromUserId = migration.FromUserId,
            ToUserId = migration.ToUserId,
            DirectoryId = context.WrapperDirectoryId,
            DirectoryName = context.WrapperDirectoryName,
            Mode = migration.MigrationType,
            TotalFiles = migration.TotalFiles,
            TotalBytes = migration.TotalBytes
        });
    }

    private void LogMigrationAudit(MigrationContext context, UserDataMigrationModel migration)
    {
        userActionService.Save([
            new UserActionData
            {
                // UserId and EntityId are the actor, not either migrated user; both users and the
                // totals are carried in the JSON object.
                UserId = migration.ActorUserId,
                EntityType = EntityTypes.User,
                EntityId = migration.ActorUserId,
                Date = DateTime.UtcNow,
                Type = UserActionType.MigrateUserData,
                Description = migration.MigrationType == MigrationMode.Copy ? "Копирование данных" : "Перенос данных",
                CustomerId = context.ActorUser?.CustomerId,
                Obj = new MigrateUserDataUserActionJson
                {
                    TaskId = context.Task.Id,
                    Context = context.Context,
                    FromUser = context.FromUser,
                    ToUser = context.ToUser,
                    Mode = migration.MigrationType,
                    TotalFiles = migration.TotalFiles,
                    TotalBytes = migration.TotalBytes
                }
            }
        ]);
    }

    /// <summary>
    /// Any exception from one document is caught here and written to history with isSuccess false,
    /// so the loop carries on. If the Upsert itself throws, that exception reaches Handle and fails
    /// the whole task.
    /// </summary>
    private bool MigrateDocumentSafe(MigrationContext context, DocumentInfo document, long targetDirectoryId)
    {
        try
        {
            MigrateDocument(context, document, targetDirectoryId);
            return true;
        }
        catch (Exception ex)
        {
            historyRepository.Upsert(context.Migration.ProcessTaskId, document.Id, isSuccess: false, errorMessage: ex.Message, errorCode: ClassifyError(ex), sourceDirectoryId: document.DirectoryId);
            _logger.LogError(ex, "Migrate document {DocumentId} error: {Message}", document.Id, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A missing source file gets one code and every other exception gets another.
    /// </summary>
    private static int ClassifyError(Exception ex) => ex is DocumentFileNotFoundException
        ? 64001
        : 64002;

    private void MigrateDocument(MigrationContext context, DocumentInfo document, long targetDirectoryId)
    {
        switch (context.Migration.MigrationType)
        {
            case MigrationMode.Move:
                MigrateDocumentByMove(context, document, targetDirectoryId);
                break;

            case MigrationMode.Copy:
                MigrateDocumentByCopy(context, document, targetDirectoryId);
                break;

            default:
                // This is thrown inside MigrateDocumentSafe, so an unknown mode fails each
                // document separately and the task ends Failed rather than Error.
                throw new InvalidOperationException($"Unsupported migration type: {context.Migration.MigrationType}");
        }
    }

    private void MigrateDocumentByMove(MigrationContext context, DocumentInfo document, long targetDirectoryId)
    {
        // The document keeps its Id, so history stores no target document id. Ownership of the
        // document and its files is switched to the target user after the move.
        documentService.MoveDocument(
            new[] { document.Id },
            context.ActorUser,
            targetDirectoryId,
            UserActionType.MoveDocument
        );

        ChangeDocumentOwner(document.Id, context.ToUser.Id);

        historyRepository.Upsert(
            context.Migration.ProcessTaskId,
            document.Id,
            isSuccess: true,
            errorMessage: null,
            errorCode: 0,
            targetDocumentId: null,
            sourceDirectoryId: document.DirectoryId);
    }

    private void MigrateDocumentByCopy(MigrationContext context, DocumentInfo document, long targetDirectoryId)
    {
        // The source document stays in place, and history links it to the new copy's Id.
        var copiedDocument = CopyDocument(document, targetDirectoryId, context.ToUser.Id);

        historyRepository.Upsert(
            context.Migration.ProcessTaskId,
            document.Id,
            isSuccess: true,
            errorMessage: null,
            errorCode: 0,
            targetDocumentId: copiedDocument.Id,
            sourceDirectoryId: document.DirectoryId);
    }

    private void ChangeDocumentOwner(long documentId, long newOwnerId)
    {
        var shortDocuments = documentRepository.GetShort(new List<long> { documentId });
        var document = shortDocuments.FirstOrDefault();

        // A document that cannot be reread is left as it is and its files keep their owner, while
        // the move is still recorded as successful.
        if (document == null)
        {
            return;
        }

        document.OwnerId = newOwnerId;
        documentRepository.Save([document], false);

        var files = fileRepository.GetByDocument(documentId).ToList();

        files.ForEach(x => x.OwnerId = newOwnerId);

        fileRepository.Save(files, false);
    }

    private DocumentInfo CopyDocument(DocumentInfo source, long toDirectoryId, long toUserId)
    {
        var fileResult = fileService.Get(source);

        // A null result, or one without file metadata, throws the missing-file exception, which
        // ClassifyError maps to its own code.
        if (fileResult?.File == null)
        {
            throw new DocumentFileNotFoundException(source.Id);
        }

        var fileEntity = SaveCopiedFile(fileResult, toDirectoryId, toUserId);

        return SaveCopiedDocument(source, fileEntity, toDirectoryId, toUserId);
    }

    private FileEntity SaveCopiedFile(FileResult fileResult, long toDirectoryId, long toUserId)
    {
        // A missing stream is replaced by an empty one, and the position is reset to 0 so the save
        // reads from the start.
        var stream = fileResult.Stream ?? new MemoryStream();

        stream.Position = 0;

        return fileService.Save(new SaveFileServiceRequest
        {
            SkipSaveLocalStorage = true,
            Item = new FileEntity
            {
                Name = fileResult.File.Name,
                MimeType = fileResult.File.MimeType,
                OwnerId = toUserId,
                Size = fileResult.File.Size,
                Description = fileResult.File.Description,
                AccessModifier = (int)fileResult.File.AccessModifier,
                DirectoryId = toDirectoryId,
                Status = fileResult.File.Status
            },
            Stream = stream
        });
    }

    private DocumentInfo SaveCopiedDocument(DocumentInfo source, FileEntity fileEntity, long toDirectoryId, long toUserId)
    {
        var documentCopy = new DocumentInfo
        {
            Name = source.Name,
            DirectoryId = toDirectoryId,
            FileId = fileEntity.Id,
            OwnerId = toUserId,
            MimeType = source.MimeType,
            Type = source.Type,
            Size = source.Size,
            TotalSize = source.TotalSize
        };

        // Save returns the stored documents; First takes the single copy together with its new Id.
        var savedDocument = documentRepository.Save([documentCopy], false).First();

        // Links the new file's Id to the new document's Id.
        documentRepository.LinkVersion(savedDocument.FileId, savedDocument.Id, null);

        // Size recalculation is requested through a published message rather than done here.
        bus.Publish(new RecalcDocumentSizeMessage
        {
            DocumentId = savedDocument.Id
        });

        return savedDocument;
    }

    /// <summary>
    /// Builds the plan depth first: a directory's own documents are added before those of its
    /// subdirectories, and each is paired with the mirrored target directory. For a root holding a
    /// and b and a child X holding c, the plan sends a and b to the wrapper, then c to the copy of
    /// X.
    /// </summary>
    private void BuildPlan(
        long fromDirectoryId,
        long targetDirectoryId,
        User toUser,
        List<(DocumentInfo Document, long TargetDirectoryId)> plan)
    {
        var documents = documentRepository.GetShort(fromDirectoryId);
        plan.AddRange(documents.Select(d => (Document: d, TargetDirectoryId: targetDirectoryId)));

        var childDirectories = GetChildDirectories(fromDirectoryId);

        foreach (var child in childDirectories)
        {
            BuildPlanForChild(child, targetDirectoryId, toUser, plan);
        }
    }

    private List<DocumentDirectory> GetChildDirectories(long directoryId) => documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
    {
        OnlyChildren = true,
        Ids = [directoryId]
    });

    private void BuildPlanForChild(
        DocumentDirectory child,
        long targetDirectoryId,
        User toUser,
        List<(DocumentInfo Document, long TargetDirectoryId)> plan)
    {
        // Trash, recycle, rule-root and system-root directories are skipped together with their
        // whole subtree, so their documents never enter the plan.
        if (IsSkippedDirectoryType(child))
        {
            return;
        }

        // The clone keeps the source directory's other fields but is reassigned to the target user
        // before GetOrAdd places it under the mirrored parent.
        var newChild = child.Clone();
        newChild.AuthorId = toUser.Id;
        newChild.OwnerId = toUser.Id;
        newChild.CustomerId = toUser.CustomerId;

        var createdChild = documentService.GetOrAdd(targetDirectoryId, newChild, CopyRules.Rename);

        // A null result drops this child's whole subtree from the plan.
        if (createdChild == null)
        {
            return;
        }

        BuildPlan(child.Id, createdChild.Id, toUser, plan);
    }

    private static bool IsSkippedDirectoryType(DocumentDirectory directory)
    {
        var isTrash = directory.Type is DirectoryType.Trash or DirectoryType.DepartmentDocumentsRecycle;

        var isRuleSystemRoot = directory.Type is DirectoryType.RuleRoot or DirectoryType.SystemRoot;

        return isTrash || isRuleSystemRoot;
    }
}
