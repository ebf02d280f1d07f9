/*
 * Two SQL Server lookups. GetByTenantId returns the OwnerId of the Customers row with the given
 * Id, and HasSubscription checks core_subscription for unsubscribed entries under the
 * send_whats_new action.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;

namespace Storage.Server.Dal.Impl.Payments;

public class TenantRepository : RepositoryBase,ITenantRepository
{
    public TenantRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    public long GetByTenantId(int tenant)
    {
        var sql = " SELECT [OwnerId] FROM [dbo].[Customers]  WHERE  [Id] =@tenant";

        using (var dbConnection = GetConnection())
        {
            // FirstOrDefault gives 0 when no customer has this Id.
            return dbConnection.Query<long>(sql, new
            {
                tenant
            }).FirstOrDefault();
        }
    }

    public bool HasSubscription(long userId)
    {
        var sql = @"SELECT 1 as HasSub FROM core_subscription t 
                WHERE t.recipient = @userId and t.[action] ='send_whats_new' and t.unsubscribed=1";

        using (var dbConnection = GetConnection())
        {
            // The result is negated, so it is true when the user has no row with unsubscribed=1
            // for this action, and that includes a user with no row at all.
            return !dbConnection.Query<bool>(sql, new
           {
               userId
           }).ToList().Any();
        }
    }
}
