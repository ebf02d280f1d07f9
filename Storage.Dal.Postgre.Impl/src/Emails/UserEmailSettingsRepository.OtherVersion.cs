using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class UserEmailSettingsRepository : RepositoryBase,
    IUserEmailSettingsRepository
{
    public UserEmailSettingsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    // Makes sure the item is persisted (regardless if it was new or existing)
    public UserEmailSettings Save(UserEmailSettings item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using IDbConnection dbConnection = GetConnection();

        // The statement inserts a row only when the (UserId, UserEmailId) pair is missing, then
        // always sets Json on that pair, so a repeat call just replaces the JSON. The returned Id
        // is picked by the (UserId, UserEmailId) pair.
        string sql =
            " INSERT INTO public.\"UserEmailSettings\"  (\"Json\" ,\"UserId\",\"UserEmailId\") SELECT :Json,:UserId,:UserEmailId WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"UserEmailSettings\" AS c  WHERE c.\"UserId\"=:UserId AND c.\"UserEmailId\"=:UserEmailId); UPDATE public.\"UserEmailSettings\"  SET \"Json\"=:Json  WHERE \"UserId\"=:UserId AND \"UserEmailId\"=:UserEmailId;  SELECT \"Id\" FROM public.\"UserEmailSettings\" AS c   WHERE c.\"UserId\"=:UserId AND c.\"UserEmailId\"=:UserEmailId;";

        // The item is bound directly, so its property names must match the :Json, :UserId and
        // :UserEmailId placeholders.
        item.Id = dbConnection.ExecuteScalar<long>(sql, item);
        return item;
    }

    public List<UserEmailSettings> GetByUser(long userId)
    {
        using IDbConnection dbConnection = GetConnection();
        return dbConnection
            .Query<UserEmailSettings>(
                @"SELECT ""Id"",""Json"" ,""UserId"",""UserEmailId"" FROM public.""UserEmailSettings"" WHERE ""UserId""=:userId", new { userId })
            .ToList();
    }

    public List<UserEmailSettings> GetByEmailId(List<long> emailIds)
    {
        using IDbConnection dbConnection = GetConnection();
        return dbConnection
            .Query<UserEmailSettings>(
                @"SELECT ""Id"",""Json"" ,""UserId"",""UserEmailId"" FROM public.""UserEmailSettings"" WHERE ""UserEmailId"" IN(select unnest(:emailIds))" , new { emailIds })
            .ToList();
    }
}
