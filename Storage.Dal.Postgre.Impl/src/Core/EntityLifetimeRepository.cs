/*
 * Keeps one expiration date per (entity type, entity id) pair in the "EntityLifetimes" table and
 * lets callers check, read, set and delete it. Expired rows are read in batches ordered by Id, so
 * a background sweep can page through them and then remove the entities in bulk with
 * DeleteLifetimeItemsAsync. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Core;

namespace Storage.Dal.Postgre.Impl.Core;

public sealed class EntityLifetimeRepository : RepositoryBase, IEntityLifetimeRepository
{

    public EntityLifetimeRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
    {
    }

    public bool HasLifetime(int entityType, long entityId)
    {
        var sql = @"SELECT 1 FROM public.""EntityLifetimes"" WHERE ""EntityType"" = :entityType AND ""EntityId"" = :entityId LIMIT 1";
        var param = new { entityType, entityId };
        using (var connection = GetConnection())
        {
            // The query yields 1 when a row exists and no row otherwise, which Dapper maps to
            // null, so HasValue tells the two cases apart.
            var exists = connection.ExecuteScalar<int?>(sql, param);
            return exists.HasValue;
        }
    }

    public EntityLifetime GetLifetime(int entityType, long entityId)
    {
        var sql = @"SELECT ""Id"",""EntityType"",""EntityId"",""ExpirationDate"",""Timestamp"" FROM public.""EntityLifetimes"" WHERE ""EntityType"" = :entityType AND ""EntityId"" = :entityId LIMIT 1";
        var param = new { entityType, entityId };
        using (var connection = GetConnection())
        {
            return connection.QueryFirstOrDefault<EntityLifetime>(sql, param);
        }
    }

    /// <summary>
    /// Keyset paging: start with lastId 0, then pass the largest Id of the previous batch. For
    /// example, with limit 100 a first batch of Ids 1..100 is followed by a call with lastId 100.
    /// An empty list means nothing else has expired by dateTime.
    /// </summary>
    public List<EntityLifetime> GetExpired(DateTime dateTime, long lastId, int limit)
    {
        var sql = @"SELECT ""Id"",""EntityType"",""EntityId"",""ExpirationDate"",""Timestamp"" FROM public.""EntityLifetimes"" WHERE ""ExpirationDate"" <= :dateTime AND ""Id"" > :lastId ORDER BY ""Id""  LIMIT :limit";
        var param = new { dateTime, lastId, limit };
        using (var connection = GetConnection())
        {
            return connection.Query<EntityLifetime>(sql, param).ToList();
        }
    }

    public void UpsertLifetime(int entityType, long entityId, DateTime expirationDate)
    {
        // ON CONFLICT needs a unique constraint on ("EntityType", "EntityId"); when a row already
        // exists, only its ExpirationDate is overwritten and its Id and Timestamp are left as they
        // were.
        var sql = @"INSERT INTO public.""EntityLifetimes"" (""EntityType"",""EntityId"",""ExpirationDate"") VALUES (:entityType,:entityId,:expirationDate) ON CONFLICT (""EntityType"",""EntityId"") DO UPDATE SET ""ExpirationDate"" = EXCLUDED.""ExpirationDate"";";
        var param = new { entityType, entityId, expirationDate };
        using (var connection = GetConnection())
        {
            connection.Execute(sql, param);
        }
    }

    public void DeleteLifetime(int entityType, long entityId)
    {
        var sql = @"DELETE FROM public.""EntityLifetimes"" WHERE ""EntityType"" = :entityType AND ""EntityId"" = :entityId";
        var param = new { entityType, entityId };
        using (var connection = GetConnection())
        {
            connection.Execute(sql, param);
        }
    }

    public async Task DeleteLifetimeItemsAsync(int entityType, IEnumerable<long> entityIds)
    {
        // A null list is treated as empty, and the ids are copied into an array so they bind as
        // one array parameter for ANY; an empty list returns early without opening a connection.
        var param = new { entityType, entityIds = (entityIds ?? Array.Empty<long>()).ToArray() };
        if (param.entityIds.Length == 0)
            return;

        var sql = @"DELETE FROM public.""EntityLifetimes"" WHERE ""EntityType"" = :entityType AND ""EntityId"" = ANY(:entityIds)";
        using var connection = GetConnection();
        await connection.ExecuteAsync(sql, param).ConfigureAwait(false);
    }
}
