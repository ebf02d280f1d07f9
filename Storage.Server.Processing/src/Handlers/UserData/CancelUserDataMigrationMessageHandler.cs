/*
 * Cancels a user-data migration by finding its record from the message's task id, collecting the
 * history rows that succeeded and are not yet rolled back, and undoing each row in turn. A move is
 * undone by moving the document back to its recorded source directory and then restoring the
 * original owner on the document and its files. A copy is undone by deleting the copied target
 * document. Each history row is marked rolled back right after its own undo. The migration is
 * marked rolled back only after every pending row is done. Any failure is logged and rethrown, and
 * rows already marked are filtered out when the pending rows are read again.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers.UserData;

public sealed class CancelUserDataMigrationMessageHandler
    : IMessageHandler<CancelUserDataMigrationMessage>
{
    private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
    private readonly IUserDataFileMigrationHistoryRepository _historyRepository;
    private readonly IUserRepository _userRepository;
    private readonly IDocumentService _documentService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IFileRepository _fileRepository;
    private readonly ILogger<CancelUserDataMigrationMessageHandler> _logger;

    public CancelUserDataMigrationMessageHandler(
        IUserDataMigrationsRepository userDataMigrationsRepository,
        IUserDataFileMigrationHistoryRepository historyRepository,
        IUserRepository userRepository,
        IDocumentService documentService,
        IDocumentRepository documentRepository,
        IFileRepository fileRepository,
        ILoggerFactory loggerFactory)
    {
        _userDataMigrationsRepository = userDataMigrationsRepository;
        _historyRepository = historyRepository;
        _userRepository = userRepository;
        _documentService = documentService;
        _documentRepository = documentRepository;
        _fileRepository = fileRepository;
        _logger = loggerFactory.CreateLogger<CancelUserDataMigrationMessageHandler>();
    }

    public void Handle(CancelUserDataMigrationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A missing migration record is only logged as a warning, and the message is consumed
        // without throwing.
        var migration = _userDataMigrationsRepository.GetByTaskId(message.TaskId);
        if (migration == null)
        {
            _logger.LogWarning("Pair in migration history with task id \"{TaskId}\" was not found", message.TaskId);
            return;
        }

        var pendingRows = GetPendingRollbackRows(migration.ProcessTaskId);
        // With nothing pending, for example when an earlier cancel already undid every row, the
        // migration is simply flagged as rolled back.
        if (pendingRows.Count == 0)
        {
            _userDataMigrationsRepository.SetRolledBack(migration.ProcessTaskId, true);
            return;
        }

        RollbackPair(migration, pendingRows);
    }

    private List<UserDataFileMigrationHistoryModel> GetPendingRollbackRows(
        long processTaskId)
    {
        var rows = _historyRepository.GetByProcessId(processTaskId);

        // Of three rows (success, not rolled back), (success, rolled back) and (failed), only the
        // first is returned.
        return [.. rows.Where(x => x.IsSuccess && !x.IsRolledBack)];
    }

    private void RollbackPair(UserDataMigrationModel migration, List<UserDataFileMigrationHistoryModel> pendingRows)
    {
        ArgumentNullException.ThrowIfNull(migration);
        ArgumentNullException.ThrowIfNull(pendingRows);

        try
        {
            // The actor is looked up once and shared by all rows; if this returns null,
            // RollbackDocumentSafe throws ArgumentNullException, which is logged and rethrown
            // below.
            var actorUser = _userRepository.Get(migration.ActorUserId, null);

            foreach (var row in pendingRows)
            {
                RollbackDocumentSafe(migration, actorUser, row);
            }

            // This is reached only when no row threw, so a partial rollback leaves the migration
            // unflagged.
            _userDataMigrationsRepository.SetRolledBack(migration.ProcessTaskId, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Rollback pair task with id \"{TaskId}\" error: {Message}",
                migration.ProcessTaskId,
                ex.Message);
            // Rethrowing makes the message handling itself fail instead of being silently
            // consumed.
            throw;
        }
    }

    private void RollbackDocumentSafe(
        UserDataMigrationModel migration,
        User actorUser,
        UserDataFileMigrationHistoryModel row)
    {
        ArgumentNullException.ThrowIfNull(migration);
        ArgumentNullException.ThrowIfNull(actorUser);
        ArgumentNullException.ThrowIfNull(row);

        try
        {
            RollbackDocument(migration, actorUser, row);
            // The history row is marked only after RollbackDocument returns; if it throws, the row
            // stays pending and is picked up again by the next cancel.
            _historyRepository.SetRolledBack(migration.ProcessTaskId, row.DocumentId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Rollback document with id \"{DocumentId}\" error: {Message}",
                row.DocumentId,
                ex.Message);
            throw;
        }
    }

    private void RollbackDocument(
        UserDataMigrationModel migration,
        User actorUser,
        UserDataFileMigrationHistoryModel row)
    {
        ArgumentNullException.ThrowIfNull(migration);
        ArgumentNullException.ThrowIfNull(actorUser);
        ArgumentNullException.ThrowIfNull(row);

        // An unknown migration type throws, and the exception passes through both logging catch
        // blocks above.
        switch (migration.MigrationType)
        {
            case Contracts.UserTasks.MigrationMode.Move:
                RollbackMovedDocument(migration.FromUserId, actorUser, row);
                break;
            case Contracts.UserTasks.MigrationMode.Copy:
                RollbackCopiedDocument(actorUser, row);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(migration.MigrationType), migration.MigrationType, "Unknown migration type");
        }
    }

    private void RollbackMovedDocument(long fromUserId, User actorUser, UserDataFileMigrationHistoryModel row)
    {
        ArgumentNullException.ThrowIfNull(actorUser);
        ArgumentNullException.ThrowIfNull(row);

        // A skipped row returns normally, so the caller still marks it rolled back even though the
        // document was not moved.
        if (!row.SourceDirectoryId.HasValue)
        {
            _logger.LogWarning(
                "Rollback document with id \"{DocumentId}\": source directory is unknown, skipped",
                row.DocumentId);
            return;
        }

        // The document is moved back with the actor as performer and recorded as a MoveDocument
        // user action.
        _documentService.MoveDocument(
            new[] { row.DocumentId },
            actorUser,
            row.SourceDirectoryId.Value,
            Dal.UserActions.Entities.UserActionType.MoveDocument);

        // Ownership is restored only after the move call has returned without throwing.
        ChangeDocumentOwner(row.DocumentId, fromUserId);
    }

    private void ChangeDocumentOwner(long documentId, long newOwnerId)
    {
        var document = _documentRepository.GetShort(new List<long> { documentId }).FirstOrDefault();
        // A document that is no longer found is skipped silently, and its files keep their current
        // owner.
        if (document == null) return;

        document.OwnerId = newOwnerId;
        _documentRepository.Save(new List<DocumentInfo> { document }, false);

        var files = _fileRepository.GetByDocument(documentId).ToList();
        // Every file of the document receives the same owner as the document record.
        files.ForEach(x => x.OwnerId = newOwnerId);
        _fileRepository.Save(files, false);
    }

    private void RollbackCopiedDocument(User actorUser, UserDataFileMigrationHistoryModel row)
    {
        ArgumentNullException.ThrowIfNull(actorUser);
        ArgumentNullException.ThrowIfNull(row);

        // With no target id, nothing is deleted, yet the caller still marks the row rolled back.
        if (row.TargetDocumentId.HasValue)
        {
            _documentService.DeleteDocument(new[] { row.TargetDocumentId.Value }, actorUser, false);
        }
    }
}
