using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailFolderRepository
{
  /// <summary>
  /// Statuses of a folder on its way to removal.
  /// </summary>
  private static readonly string DeletingStatusCondition =
    $"[Status] IN ({(int)EmailFolderStatus.PendingDeleting},{(int)EmailFolderStatus.AwaitingImapDeletion},{(int)EmailFolderStatus.AwaitingLocalDeletion})";

  /// <summary>
  /// Statuses of a folder that is neither removed nor being removed.
  /// </summary>
  private static readonly string VisibleStatusCondition =
    $"[Status] NOT IN ({(int)EmailFolderStatus.Deleted},{(int)EmailFolderStatus.PendingDeleting},{(int)EmailFolderStatus.AwaitingImapDeletion},{(int)EmailFolderStatus.AwaitingLocalDeletion})";

  /// <summary>
  /// Sets the new status only while the folder has the expected one; true when it was set.
  /// </summary>
  public async Task<bool> TryChangeStatusAsync(long folderId, EmailFolderStatus expectedStatus, EmailFolderStatus newStatus, CancellationToken cancellationToken = default)
  {
    const string sql = "UPDATE [dbo].[EmailFolders] SET [Status] = @NewStatus WHERE [Id] = @FolderId AND [Status] = @ExpectedStatus";

    using var connection = GetConnection();
    var affected = await connection.ExecuteAsync(new CommandDefinition(sql, new
    {
      FolderId = folderId,
      ExpectedStatus = (int)expectedStatus,
      NewStatus = (int)newStatus
    }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    return affected > 0;
  }

  /// <summary>
  /// Marks the visible ones of the folders as pending deletion; returns how many were marked.
  /// </summary>
  public async Task<int> MarkDeletingAsync(IReadOnlyCollection<long> folderIds, ISessionContext sessionContext, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(folderIds);
    if (folderIds.Count == 0)
    {
      return 0;
    }

    var sql = "UPDATE [dbo].[EmailFolders] SET [Status] = @PendingStatus WHERE [Id] IN (SELECT [Id] FROM @FolderIds) AND " + VisibleStatusCondition;

    using var connection = GetConnection();
    return await connection.ExecuteAsync(new CommandDefinition(sql, new
    {
      FolderIds = folderIds.ToLongIds(x => x),
      PendingStatus = (int)EmailFolderStatus.PendingDeleting
    }, cancellationToken: cancellationToken)).ConfigureAwait(false);
  }

  /// <summary>
  /// The mailbox's folders that are being removed.
  /// </summary>
  public async Task<List<EmailFolder>> GetDeletingFoldersAsync(long userEmailId, CancellationToken cancellationToken = default)
  {
    var sql = _select + " WHERE [UserEmailId] = @UserEmailId AND " + DeletingStatusCondition;

    using var connection = GetConnection();
    var rows = await connection.QueryAsync<EmailFolder>(new CommandDefinition(sql, new { UserEmailId = userEmailId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    return rows.ToList();
  }

  /// <summary>
  /// Up to <paramref name="limit"/> mailboxes that have folders being removed but no folder-removal
  /// task (type 1) that is queued or running (status 1, 2 or 3).
  /// </summary>
  public async Task<List<long>> GetMailboxesWithOrphanDeletingFoldersAsync(int limit, CancellationToken cancellationToken = default)
  {
    var sql = "SELECT DISTINCT TOP (@Limit) folder.[UserEmailId] FROM [dbo].[EmailFolders] folder with(nolock) WHERE folder." + DeletingStatusCondition +
              " AND NOT EXISTS (SELECT 1 FROM [dbo].[EmailBackgroundTasks] task with(nolock) WHERE task.[UserEmailId] = folder.[UserEmailId] AND task.[Type] = @TaskType AND task.[Status] IN (1, 2, 3))" +
              " ORDER BY folder.[UserEmailId]";

    using var connection = GetConnection();
    var rows = await connection.QueryAsync<long>(new CommandDefinition(sql, new { TaskType = 1, Limit = limit }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    return rows.ToList();
  }

  /// <summary>
  /// The folder with this Id whatever its status, or null.
  /// </summary>
  public async Task<EmailFolder> GetByIdIncludingDeletingAsync(long id, CancellationToken cancellationToken = default)
  {
    using var connection = GetConnection();
    return await connection.QueryFirstOrDefaultAsync<EmailFolder>(new CommandDefinition(_select + " WHERE [Id] = @Id", new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait(false);
  }

  /// <summary>
  /// Raises the folder's version by one and returns the version it had before.
  /// </summary>
  public async Task<int> IncrementFolderVersionAsync(long folderId)
  {
    const string sql = "UPDATE [dbo].[EmailFolders] SET [Version] = [Version] + 1 OUTPUT DELETED.[Version] WHERE [Id] = @Id";

    using var connection = GetConnection();
    return await connection.ExecuteScalarAsync<int>(sql, new { Id = folderId }).ConfigureAwait(false);
  }
}
