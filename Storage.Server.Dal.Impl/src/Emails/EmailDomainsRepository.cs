/*
 * Maintains email domain records with Dapper. Add inserts a domain only when its name is not yet
 * stored and returns the id of the row holding that name. The other methods fetch by id, by name,
 * or by server and customer, delete by id, or replace the Json column, each on its own short-lived
 * connection.
 */
using Dapper;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailDomainsRepository : RepositoryBase, IEmailDomainsRepository
{
  public EmailDomainsRepository()
    : base(ConstsRepositories.StorageServerConnection)
  {

  }

  private const string _select = @"SELECT [Id]
											,[Domain]
											,[CustomerId]
											,[ServerId]
											,[Json]
											,[Timestamp]
										  FROM [dbo].[EmailDomains] with(nolock)";

  /// <summary>
  /// Returns the same instance with Id set. If the domain name already exists, Id becomes that
  /// row's id, and the given CustomerId, ServerId and Json are not stored.
  /// </summary>
  public EmailDomain Add(EmailDomain domain)
  {
    ArgumentNullException.ThrowIfNull(domain, nameof(domain));

    var sql = "INSERT INTO [dbo].[EmailDomains]([Domain],[CustomerId],[ServerId],[Json])  SELECT @domain, @customerId, @serverId, @json " +
              " WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[EmailDomains] d with(nolock) WHERE d.[Domain] = @domain);" +
              " SELECT [Id] FROM [dbo].[EmailDomains] WHERE [Domain] = @domain;";

    using (var connection = GetConnection())
    {
      // First requires the trailing select to return a row. If several rows share the name, the
      // first one returned is taken.
      domain.Id = connection.Query<long>(sql, new { domain.Domain, domain.CustomerId, domain.ServerId, domain.Json }, null, true,
        null, CommandType.Text).First();
    }

    return domain;
  }

  public EmailDomain Get(long id)
  {
    var sql = @"SELECT [Id]
											,[Domain]
											,[CustomerId]
											,[ServerId]
											,[Json]
											,[Timestamp]
										  FROM [dbo].[EmailDomains] with(nolock) WHERE [Id] = @id";

    using (var connection = GetConnection())
    {
      // FirstOrDefault returns null when no row has this id.
      return connection.Query<EmailDomain>(sql, new { id }, commandType: CommandType.Text).FirstOrDefault();
    }
  }

  public IEnumerable<EmailDomain> GetAll(long serverId, int customerId)
  {
    var sql = @"SELECT [Id]
											,[Domain]
											,[CustomerId]
											,[ServerId]
											,[Json]
											,[Timestamp]
										  FROM [dbo].[EmailDomains] with(nolock) WHERE [ServerId] = @serverId AND [CustomerId]=@customerId";

    using (var connection = GetConnection())
    {
      // Dapper buffers by default, so the rows are read into memory before the connection is
      // disposed and the result stays usable afterwards.
      return connection.Query<EmailDomain>(sql, new { serverId, customerId }, commandType: CommandType.Text);
    }
  }

  public EmailDomain GetByDomain(string domain)
  {
    var sql = @"SELECT [Id]
											,[Domain]
											,[CustomerId]
											,[ServerId]
											,[Json]
											,[Timestamp]
										  FROM [dbo].[EmailDomains] with(nolock) WHERE [Domain] = @domain";

    using (var connection = GetConnection())
    {
      // Returns null when the name is not stored. Matching follows the column's collation.
      return connection.Query<EmailDomain>(sql, new { domain }, commandType: CommandType.Text).FirstOrDefault();
    }
  }

  public void Delete(long id)
  {
    var sql = "DELETE FROM [dbo].[EmailDomains] WHERE [Id] = @id";

    using (var connection = GetConnection())
    {
      // Runs the delete through Query and discards the empty result. An unknown id removes nothing
      // and raises no error.
      connection.Query(sql, new { id }, commandType: CommandType.Text);
    }
  }

  public void UpdateJson(long id, string json)
  {
    var sql = "UPDATE [dbo].[EmailDomains] SET [Json] = @json WHERE [Id] = @id";

    using (var connection = GetConnection())
    {
      // Replaces the whole Json value. An unknown id updates no row and raises no error.
      connection.Query(sql, new { json, id }, commandType: CommandType.Text);
    }
  }

}
