using Dapper;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailDomainsRepository
{
  /// <summary>
  /// Rows with that exact domain name within the customer; empty when there are none.
  /// </summary>
  public ICollection<EmailDomain> GetByDomain(string domain, int customerId)
  {
    var sql = @"SELECT [Id]
											,[Domain]
											,[CustomerId]
											,[ServerId]
											,[Json]
											,[Timestamp]
										  FROM [dbo].[EmailDomains] with(nolock) WHERE [Domain] = @domain AND [CustomerId] = @customerId";

    using (var connection = GetConnection())
    {
      return connection.Query<EmailDomain>(sql, new { domain, customerId }, commandType: CommandType.Text).ToArray();
    }
  }
}
