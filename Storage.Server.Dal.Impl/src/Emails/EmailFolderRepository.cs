/*
 * Persists email folders and their sync state with Dapper. Save either updates a folder by id or
 * inserts it unless a row with the same hash exists. The hash comes from owner, name and parent
 * for nested folders, and from mail account and name for top-level ones. Lookups filter by id,
 * owner, parent, account or name. Delete removes a folder together with its messages and their
 * attachments, and the remaining methods update status, fetch markers or display order.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailFolderRepository : RepositoryBase, IEmailFolderRepository
{
  /// <summary>
  /// The shared select does not read the Order column.
  /// </summary>
  private readonly string _select = "SELECT [Id] ,[Name],[OwnerId],[ParentId],[Type],[Hash],[UserEmailId],[Status],[UidValidity],[UidNext] " +
                    "FROM [dbo].[EmailFolders] with(nolock)";

  public EmailFolderRepository() :
      base(ConstsRepositories.StorageServerConnection)
  {

  }
  /// <summary>
  /// The enum is stored as its integer value.
  /// </summary>
  public void UpdateStatus(long id, EmailFolderStatus status)
  {
    using var connection = GetConnection();
    var sql = "UPDATE [dbo].[EmailFolders] SET [Status] =@status  WHERE [Id]=@Id";
    connection.Execute(sql, new { id, status = (int)status });
  }

  /// <summary>
  /// An item with Id greater than zero is updated. Otherwise it is inserted unless its hash already
  /// exists, and in either case item.Id is set from the result.
  /// </summary>
  public EmailFolder Save(EmailFolder item, ISessionContext sessionContext = null)
  {
    ArgumentNullException.ThrowIfNull(item, nameof(item));
    var sql = String.Empty;
    using (var connection = GetConnection())
    {
      // Example: OwnerId 7, Name "Inbox", ParentId 5 hashes "7_Inbox_5". With no parent and
      // UserEmailId 3 it hashes "3_Inbox". Renaming or moving a folder therefore changes its hash.
      var hash = item.ParentId.HasValue ? $"{item.OwnerId}_{item.Name}_{item.ParentId}".ComputeMd5String() : $"{item.UserEmailId}_{item.Name}".ComputeMd5String();
      sql = " INSERT INTO [dbo].[EmailFolders]  ([Name],[Hash],[OwnerId],[ParentId],[Type],[UserEmailId],[UidValidity],[UidNext]) " +
              " SELECT @Name,@Hash,@OwnerId, @ParentId, @Type,@UserEmailId,@UidValidity,@UidNext WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[EmailFolders] AS c " +
              " WHERE c.[Hash]=@hash);SELECT TOP 1 [Id] FROM [dbo].[EmailFolders] WHERE [Hash]=@hash";

      // The update writes only ParentId, Hash and Name. Type, owner, account and the Uid values
      // stay as stored.
      if (item.Id > 0)
      {
        sql = "UPDATE [dbo].[EmailFolders] SET [ParentId] =@ParentId,[Hash]=@hash,[Name]=@name WHERE [Id]=@Id; SELECT @Id;";
      }
      // On the insert path, an existing hash means Id becomes that row's id and none of this
      // item's fields are written.
      item.Id = connection.ExecuteScalar<long>(sql, new { hash, item.Name, item.Id, item.Description, item.OwnerId, item.ParentId, item.Type, item.UserEmailId, item.Order, item.UidValidity, item.UidNext });
    }

    return item;
  }

  public EmailFolder GetById(long id, ISessionContext sessionContext = null)
  {
    var sql = _select + " WHERE [Id]=@id ";
    using (var connection = GetConnection())
    {
      var item = connection.Query<EmailFolder>(sql, new { id }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
      return item;
    }
  }

  /// <summary>
  /// A null parentId or userEmailId drops that condition rather than matching NULL. For example, a
  /// null parentId matches a folder with that name under any parent.
  /// </summary>
  public EmailFolder GetExists(string name, long? parentId, long? userEmailId, long userId)
  {
    var where = new List<string> {
            "[Name]=@name" };

    if (parentId.HasValue)
      where.Add("[ParentId]=@parentId");

    if (userEmailId.HasValue)
      where.Add("[userEmailId]=@userEmailId");

    where.Add("[OwnerId]=@userId");

    var sql = _select + " " + SqlHelper.GetWhere(where, " AND ");
    using (var connection = GetConnection())
    {
      return connection.Query<EmailFolder>(sql, new { parentId, name, userId, userEmailId }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
    }
  }

  /// <summary>
  /// Attachments go first, then messages, then the folder, so rows that refer to the folder are
  /// removed before it. Folders whose ParentId is this id are not deleted.
  /// </summary>
  public void Delete(long id)
  {
    var sql = "DELETE FROM[dbo].[EmailAttachments] WHERE [MessageId] IN (SELECT [Id] FROM [dbo].[EmailMessages] WHERE [FolderId]=@id); " +
              "DELETE FROM [dbo].[EmailMessages] WHERE [FolderId]=@id; DELETE FROM [dbo].[EmailFolders] WHERE [Id]=@id ";

    using (var connection = GetConnection())
    {
      connection.Execute(sql, new { id });
    }
  }

  /// <summary>
  /// Returns null when the folder exists but belongs to another owner.
  /// </summary>
  public EmailFolder GetById(long id, long userId)
  {
    var sql = _select + " WHERE [Id]=@id AND [OwnerId]=@userId ";
    using (var connection = GetConnection())
    {
      var item = connection.Query<EmailFolder>(sql, new { id, userId }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
      return item;
    }
  }

  public List<EmailFolder> GetByUserId(long userId)
  {
    var sql = _select + " WHERE [OwnerId]=@userId ";
    using (var connection = GetConnection())
    {
      var items = connection.Query<EmailFolder>(sql, new { userId }, commandType: CommandType.Text, buffered: true).ToList();
      return items;
    }
  }

  /// <summary>
  /// Returns only direct children, not deeper descendants.
  /// </summary>
  public List<EmailFolder> GetChildren(long id)
  {
    var sql = _select + " WHERE [ParentId]=@id ";
    using (var connection = GetConnection())
    {
      var items = connection.Query<EmailFolder>(sql, new { id }, commandType: CommandType.Text, buffered: true).ToList();
      return items;
    }
  }

  public List<EmailFolder> GetByEmailId(long userEmailId, ISessionContext sessionContext = null)
  {
    var sql = _select + " WHERE [UserEmailId]=@userEmailId ";
    using (var connection = GetConnection())
    {
      var items = connection.Query<EmailFolder>(sql, new { userEmailId }, commandType: CommandType.Text, buffered: true).ToList();
      return items;
    }
  }

  public void UpdateFetchInfo(EmailFolder folder)
  {
    using (var connection = GetConnection())
    {
      // The folder itself supplies the parameters; only Id, UidValidity and UidNext are
      // referenced.
      connection.Execute("UPDATE [dbo].[EmailFolders] SET [UidValidity] = @UidValidity, [UidNext] = @UidNext WHERE [Id] = @Id", folder);
    }
  }

  /// <summary>
  /// Zip pairs the arrays by position and stops at the shorter one, and Dapper runs the update once
  /// per pair. With ids [3,4] and orders [1], only folder 3 is updated.
  /// </summary>
  public void SetFoldersOrder(long[] folderIds, int[] orders)
  {
    using var connection = GetConnection();
    var sql = @"UPDATE [dbo].[EmailFolders] SET [Order] = @order WHERE [Id] = @id;";
    connection.Execute(sql, folderIds.Zip(orders, (id, order) => new { id, order }));
  }
}
