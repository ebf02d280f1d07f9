/*
 * Stores email labels per owner with Dapper. Save inserts a label keyed by an MD5 of owner and
 * name, or updates it by id when Id is set, and writes the resulting ids back. Reads find a label
 * by hash, all labels visible to a user, or a single row limited to its owner. Delete and
 * SetLabelsOrder change rows by id.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed class EmailLabelRepository : RepositoryBase, IEmailLabelRepository
{
  private readonly string _select = "SELECT [Id] " +
      ",[Name] " +
      ",[OwnerId],[Hash],[Color],[Order] " +
      "FROM [dbo].[EmailLabels] with(nolock)";

  public EmailLabelRepository() :
      base(ConstsRepositories.StorageServerConnection)
  {

  }

  /// <summary>
  /// Changes ids in place and returns the same list, with one round trip per label.
  /// </summary>
  public List<EmailLabel> Save(List<EmailLabel> items)
  {
    ArgumentNullException.ThrowIfNull(items, nameof(items));
    var sql = " INSERT INTO [dbo].[EmailLabels]  ([Name] ,[Hash],[OwnerId],[Color]) " +
              " SELECT @Name,@hash,@OwnerId,@Color WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[EmailLabels] AS c " +
              " with(nolock) " +
              " WHERE c.[Hash]=@hash);SELECT TOP 1 [Id] FROM [dbo].[EmailLabels] WHERE [Hash]=@hash;";

    using (var connection = GetConnection())
    {
      foreach (var item in items)
      {
        // Example: OwnerId 7 and Name "Work" hash "7_Work". Saving the same name again for that
        // owner resolves to the existing row instead of inserting a new one.
        var hash = $"{item.OwnerId}_{item.Name}".ComputeMd5String();
        var itemSql = sql;
        if (item.Id > 0)
        {
          // If the id belongs to another owner, no row changes, but SELECT @Id still returns the
          // passed id.
          itemSql = "UPDATE [dbo].[EmailLabels] SET [Color]=@Color,[Hash]=@hash,[Name]=@name WHERE [Id]=@Id AND [OwnerId]=@OwnerId; SELECT @Id;";
        }
        item.Id = connection.ExecuteScalar<long>(itemSql, new { hash, item.Name, item.Id, item.OwnerId, item.Color });
      }

      return items;
    }
  }

  public EmailLabel GetByExternalId(string hash)
  {
    var sql = _select + " WHERE [Hash]=@hash ";
    using (var connection = GetConnection())
    {
      var labels = connection.Query<EmailLabel>(sql, new { hash }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
      return labels;
    }
  }

  public List<EmailLabel> Get(long userId)
  {
    // Rows with no owner are returned to every user along with the user's own labels.
    var sql = _select + " WHERE [OwnerId]=@userId OR [OwnerId] is NULL";
    using (var connection = GetConnection())
    {
      var labels = connection.Query<EmailLabel>(sql, new { userId }, commandType: CommandType.Text, buffered: true).ToList();

      return labels;
    }
  }

  public void Delete(long id, long userId)
  {
    // Deleting a label of another owner, or an unknown id, matches no row and raises no error.
    var sql = "DELETE FROM [dbo].[EmailLabels] WHERE [Id]=@id AND  [OwnerId]=@userId ";
    using (var connection = GetConnection())
    {
      connection.Execute(sql, new { id, userId });
    }
  }

  public EmailFolder Get(long id, long userId)
  {
    var sql = _select + " WHERE [Id]=@id AND [OwnerId]=@userId";
    using (var connection = GetConnection())
    {
      // The label row is mapped into an EmailFolder, and Dapper fills only the properties whose
      // names match the selected columns.
      return connection.Query<EmailFolder>(sql, new { id, userId }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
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

  public void SetLabelsOrder(long[] ids, int[] orders)
  {
    using var connection = GetConnection();
    var sql = @"UPDATE [dbo].[EmailLabels] SET [Order] = @order WHERE [Id] = @id;";
    // As with folders, Zip stops at the shorter array and the update runs once per id and order
    // pair.
    connection.Execute(sql, ids.Zip(orders, (id, order) => new { id, order }));
  }

}
