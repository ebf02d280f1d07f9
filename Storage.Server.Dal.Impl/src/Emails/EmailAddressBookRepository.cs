/*
 * Stores and reads address-book entries through Dapper on the storage server connection. Save adds
 * an entry only when no row has the same hash and writes the matching row's id back onto the item.
 * Get lists one owner's entries, optionally filtered by an address substring. Delete removes a
 * batch of ids limited to one owner, and each query opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed class EmailAddressBookRepository : RepositoryBase,
        IEmailAddressBookRepository
{
  public EmailAddressBookRepository()
      : base(ConstsRepositories.StorageServerConnection)
  {

  }

  /// <summary>
  /// Changes the passed items in place and makes one round trip per item, with no transaction
  /// across the batch.
  /// </summary>
  public void Save(List<EmailAddressBook> items)
  {
    ArgumentNullException.ThrowIfNull(items, nameof(items));
    // The insert is skipped when any row already has the hash. The trailing select then returns
    // the lowest Id for that hash, so a new row and an existing duplicate yield an id the same
    // way.
    var sql = " INSERT INTO [dbo].[EmailAddressBook]  ([Address],[Hash],[OwnerId])" +
      " SELECT @Address,@Hash,@OwnerId WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[EmailAddressBook] AS c " +
      " WHERE c.[Hash]=@hash);SELECT TOP 1 [Id] FROM [dbo].[EmailAddressBook] WHERE [Hash]=@hash ORDER BY [Id]";

    using (var connection = GetConnection())
    {
      foreach (var item in items)
      {
        var hash = item.CalcHash();
        // The id comes from the trailing select, so a skipped duplicate sets Id from the
        // existing row with the same hash.
        item.Id = connection.ExecuteScalar<long>(sql, new { hash, item.Address, item.Id, item.OwnerId }, null, null,
            CommandType.Text);
      }
    }
  }

  public List<EmailAddressBook> Get(long ownerId, string like)
  {
    var parameters = new DynamicParameters();
    parameters.Add("@ownerId", ownerId);
    var where = new List<string>
    {
      "[OwnerId]=@ownerId"
    };

    // A null or empty filter adds no address condition, so every entry of the owner is returned.
    if (!string.IsNullOrEmpty(like))
    {
      where.Add("[Address] like '%'+ @like +'%'");
      parameters.Add("@like", like);
    }

    var sql = $"SELECT [Id],[Address],[Hash],[OwnerId] FROM [dbo].[EmailAddressBook] with(nolock) {SqlHelper.GetWhere(where, " AND ")}";

    using (var connection = GetConnection())
    {
      return connection.Query<EmailAddressBook>(sql, parameters, commandType: CommandType.Text).ToList();
    }
  }

  public void Delete(ICollection<long> ids, long userId)
  {
    // Returning on null or an empty collection avoids building an empty "IN ()" list, which SQL
    // Server rejects.
    if (ids == null)
      return;

    if (ids.Count == 0)
      return;

    // The ids are longs, so the joined list holds only numbers. Ids owned by another user match no
    // row and are left untouched.
    string sql = "DELETE FROM  [dbo].[EmailAddressBook] WHERE [OwnerId]=@userId" +
                 $" AND [Id] IN ({string.Join(",", ids)});";

    using (var connection = GetConnection())
    {
      connection.Execute(sql, new { userId });
    }
  }
}
