/*
 * Persists confirmation requests in the ConfirmRequests table and keeps an IP whitelist table.
 * Each request row holds a NameKey kind, a HashKey, a UserId, a Value, an optional Expired time
 * and a CustomerId. Most readers treat a row as live only when Expired is null or later than the
 * current UTC time; GetByKey with withExpired set and the customer lookup skip that filter. The
 * GetAndDelete pair reads a live row and then deletes every row that shares its keys. Each method
 * opens its own connection through GetConnection and disposes it before returning.
 */
using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

public sealed class ConfirmRequestsRepository
    : RepositoryBase, IConfirmRequestsRepository
{
    public ConfirmRequestsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public void AddIpWhiteList(string ip)
    {
        using (var connection = GetConnection())
        {
            // The NOT EXISTS guard means that calling this again with the same ip adds no second
            // row.
            var sql = @"INSERT INTO public.""IpWhiteList"" (""Ip"")
    SELECT :ip
 where not exists (select ""Ip"" FROM public.""IpWhiteList"" as iwl where iwl.""Ip""=:ip)";

            connection.Execute(sql, new { ip });
        }
    }

	public bool IsIpInWhiteList(string ip)
	{
		using (var connection = GetConnection())
		{
			var sql = @"select ""Ip"" FROM public.""IpWhiteList"" as iwl where iwl.""Ip""=:ip";

			// Returns true when at least one row has exactly this ip string.
			return connection.Query(sql, new { ip }).Any();
		}
	}

    public void Add(ConfirmRequestsAdd value)
    {
        ArgumentNullException.ThrowIfNull(value);

        using (var connection = GetConnection())
        {
            var sql = @"INSERT INTO public.""ConfirmRequests"" 
                    (""Created"", ""UserId"", ""NameKey"", ""HashKey"", ""Value"",  ""Expired"",""CustomerId"")
    VALUES (:Created, :UserId, :NameKey, :HashKey, :Value, :Expired, :CustomerId) ";

			// Created always takes the current UTC time and ignores anything on the input object.
			connection.Execute(sql, new
            {
                Created = DateTime.UtcNow, 
                value.UserId,
                value.NameKey,
                value.HashKey,
                value.Value,
                value.Expired,
                value.CustomerId
			});
        }
    }

    public void Clear(ConfirmRequestClear value)
    {
        ArgumentNullException.ThrowIfNull(value);

        using (var connection = GetConnection())
        {
            // Removes every request of this NameKey for the user, whatever its HashKey or expiry.
            var sql = @"DELETE FROM  public.""ConfirmRequests"" 
 WHERE ""NameKey"" = :NameKey 
  AND ""UserId"" = :UserId";

            connection.Execute(sql, new { value.NameKey, value.UserId });
        }
    }

    public void Clear(string nameKey, string hashKey)
    {
        using (var connection = GetConnection())
        {
            // Removes all rows matching both keys, expired ones included.
            var sql = @"DELETE FROM public.""ConfirmRequests""
  WHERE ""NameKey"" =  :NameKey   AND ""HashKey"" =  :HashKey ";

			connection.Execute(sql, new { NameKey = nameKey, HashKey = hashKey });
        }
    }

    public IEnumerable<NotApproved> GetByUserId(long? userId)
    {
        // A null userId becomes a null collection, which GetByUserIds answers with an empty list.
        return GetByUserIds(userId == null ? null : new[] { userId.GetValueOrDefault() });
    }

    public IEnumerable<NotApproved> GetByUserIds(ICollection<long> userIds)
    {
        // Null or empty input returns early without querying, because an empty IN () list would
        // not be valid SQL.
        if (userIds == null) return new List<NotApproved>();
        if (!userIds.Any()) return new List<NotApproved>();
        // The ids are longs joined with commas, so the set {5, 9} becomes IN (5,9) in the
        // statement text.
        var usersStr = string.Join<long>(",", userIds);

        // Returns live requests other than the two excluded kinds. NameKey is aliased as Type for
        // NotApproved, and DISTINCT collapses rows that repeat the same user, kind and value.
        string sql = "SELECT DISTINCT \"UserId\", t.\"NameKey\" AS \"Type\", t.\"Value\" " +
                           "FROM public.\"ConfirmRequests\" AS t " +
                           "  WHERE \"UserId\" IN (" + usersStr + ") " +
                           " AND \"NameKey\" NOT IN(:ResetPasword, :UndoChangeEmail) " +
                           "AND (\"Expired\" IS NULL OR \"Expired\" > timezone('utc', now()) )";

        using (var connection = GetConnection())
        {
            // Dapper's default buffered query reads every row before the using block disposes the
            // connection.
            return connection.Query<NotApproved>(sql, new { ResetPasword = "ResetPasword", UndoChangeEmail = "UndoChangeEmail"});
        }
    }

    public ConfirmRequestEntity GetByKey(string nameKey, string hashKey, bool withExpired = false)
    {
        using (var connection = GetConnection())
        {
            var sql = @"SELECT ""UserId"",""Value"", ""Expired"", ""CustomerId"", ""HashKey"" FROM public.""ConfirmRequests""  
    WHERE ""NameKey"" = :NameKey  AND ""HashKey"" = :HashKey";

            // Without this filter, every matching row is read and FirstOrDefault takes one of
            // them; the query has no ORDER BY, so which row is returned is not fixed when several
            // rows match.
            if (!withExpired)
            {
                sql += "   AND (\"Expired\" IS NULL OR \"Expired\" > timezone('utc', now())) LIMIT(1)";
            }

            return connection.Query<ConfirmRequestEntity>(sql, new { NameKey = nameKey, HashKey = hashKey }).FirstOrDefault();
        }
    }

    public ConfirmRequestEntity GetByKey(string nameKey, long userId)
    {
        using (var connection = GetConnection())
        {
            // HashKey is returned in the Value property, taken from the newest live row by
            // Created.
            const string sql = @"SELECT ""UserId"",""HashKey"" as Value FROM public.""ConfirmRequests"" WHERE ""NameKey"" = :NameKey AND ""UserId"" = :UserId
AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now())) ORDER BY ""Created"" DESC LIMIT 1";

            return connection.Query<ConfirmRequestEntity>(sql, new { NameKey = nameKey, UserId = userId }).FirstOrDefault();
        }
    }

    public IEnumerable<ConfirmRequestEntity> GetByKey(string nameKey, int customerId)
    {
        using (var connection = GetConnection())
        {
            // Includes expired rows, oldest first. ToList materialises the results inside the
            // using block.
            const string sql = @"SELECT ""UserId"", ""NameKey"", ""HashKey"", ""Value"",  ""Expired"",""CustomerId"" FROM public.""ConfirmRequests""
WHERE ""NameKey"" =  :nameKey AND ""CustomerId"" = :customerId ORDER BY ""Created""";

            return connection.Query<ConfirmRequestEntity>(sql, 
                new { nameKey = nameKey, customerId = customerId }).ToList();
        }
    }

    public IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey)
    {
        using (var connection = GetConnection())
        {
            const string sqlIn =
                "SELECT \"UserId\",\"Value\" FROM public.\"ConfirmRequests\"  " +
                "  WHERE \"NameKey\" =  :NameKey   AND \"HashKey\" = :HashKey AND (\"Expired\" IS NULL OR \"Expired\" > timezone('utc', now()) )";

            // Only UserId and Value are filled on the returned entities.
            return connection.Query<ConfirmRequestEntity>(sqlIn, new { NameKey = nameKey, HashKey = hashKey });
        }
    }

    public ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey)
    {
        using (var connection = GetConnection())
        {
            const string sqlIn =
                "SELECT \"UserId\",\"Value\" FROM public.\"ConfirmRequests\"   " +
                "  WHERE \"NameKey\" =:NameKey  AND \"HashKey\" =:HashKey  AND (\"Expired\" IS NULL OR \"Expired\" > timezone('utc', now()) )";
            var existing = connection.Query<ConfirmRequestEntity>(sqlIn, new { NameKey = nameKey, HashKey = hashKey }).FirstOrDefault();
            // The delete runs only when the found row has a non-null Value. It then removes all
            // rows with these keys, expired ones included. A row whose Value is null is still
            // returned but is left in place.
            if (existing?.Value != null)
            {
                connection.Execute(" DELETE FROM public.\"ConfirmRequests\" " +
                                   "WHERE \"NameKey\" = :NameKey AND \"HashKey\" = :HashKey  ", new
                {
                    NameKey = nameKey,
                    HashKey = hashKey
                });
            }

            // Null means no live row was found; the result carries only UserId and Value.
            if (existing == null) return null;

            return new ConfirmRequestEntity
             {
                 UserId = existing.UserId, 
                 Value = existing.Value
            };
        }
    }

    public ConfirmRequestEntity GetAndDelete(string nameKey, long userId)
    {
        using (var connection = GetConnection())
        {
            const string sqlIn =
                "SELECT  \"UserId\",\"Value\", \"Expired\" FROM public.\"ConfirmRequests\" " +
                "  WHERE \"NameKey\" =  :NameKey  AND \"UserId\" = :UserId   AND (\"Expired\" IS NULL OR \"Expired\" > timezone('utc', now()) )";
            var existing = connection.Query<ConfirmRequestEntity>(sqlIn, new { NameKey = nameKey, UserId = userId }).FirstOrDefault();
            // Works like the hash-key variant, but matches on UserId, and the result also carries
            // Expired.
            if (existing?.Value != null)
            {
                connection.Execute(
                    "DELETE FROM public.\"ConfirmRequests\"" +
                    "  WHERE \"NameKey\" =:NameKey   AND \"UserId\" = :UserId",
                    new { NameKey = nameKey, UserId = userId });
            }

            if (existing == null) return null;

            return new ConfirmRequestEntity
             {
                 UserId = existing.UserId, 
                 Value = existing.Value ,
                 Expired = existing.Expired
            };
        }
    }

    public void Update(ConfirmRequestEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        using (var connection = GetConnection())
        {
            // Matches on HashKey alone, so every row sharing it is updated, whatever its NameKey.
            const string sql = @"UPDATE public.""ConfirmRequests"" SET ""Value"" = :Value, ""Expired"" = :Expired " +
                               " WHERE \"HashKey\" = :HashKey";

            connection.Query(sql, new { Value = entity.Value, Expired = entity.Expired, HashKey = entity.HashKey }, commandType: global::System.Data.CommandType.Text);
        }
    }
}
