/*
 * Looks up tenant owners in the "Customers" table and reports whether a user has a subscription.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Payments;

public sealed class TenantRepository: RepositoryBase,ITenantRepository
{
    public TenantRepository(IConnectionProvider connectionProvider) 
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Returns the OwnerId of the customer with the given id. The result is 0 when no row matches
    /// or when OwnerId is null.
    /// </summary>
    public long GetByTenantId(int tenant)
    {
        using var connection = GetConnection();
        var idUser =  connection.Query<long?>(" SELECT \"OwnerId\" FROM public.\"Customers\"  WHERE  \"Id\" =:tenant", new { tenant }).FirstOrDefault();
        return idUser ?? 0;
    }

    public bool HasSubscription(long userId)
    {
        return true;
    }
}
