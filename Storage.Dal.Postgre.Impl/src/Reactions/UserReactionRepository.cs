/*
 * Keeps one reaction per user and entity in UserReactions and per-type counters in
 * UserReactionMetrics. Add upserts each user's reaction and then recounts the counters for the new
 * type and for any type it replaced. UpdateMetrics rebuilds the stored counts from the live counts
 * that CalcMetrics computes. The Remove and RemoveAll methods delete only reaction rows and leave
 * the stored counters as they are until UpdateMetrics runs. GetMetrics reads the stored counters,
 * while CalcMetrics groups the reaction rows directly.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Reactions;

namespace Storage.Dal.Postgre.Impl.Reactions
{
    public sealed class UserReactionRepository : RepositoryBase, IUserReactionRepository
    { 
        public UserReactionRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.StorageServerConnection)
        {
        } 

        public void Add(long[] ids, long userId, EntityTypes entityType, int type)
        {
            if (ids == null)
            {
                throw new System.ArgumentNullException(nameof(ids));
            }

            var previousTypes = new HashSet<int>();
            using (var connection = GetConnection())
            {
                foreach (var id in ids)
                {
                    // The hash is the MD5 of id, entity type name and user id; entity 10 and user
                    // 7 give the MD5 of "10_", the type name, then "_7". The reaction type is not
                    // part of it, so changing the type keeps the same hash.
                    var hash = id + "_" + entityType + "_" + userId;
                    hash = StringHelper.GetMd5(hash);
                    var request = new
                    {
                        EntityId = id,
                        EntityType = entityType,
                        UserId = userId,
                        type = type,
                        Hash=hash
                    };
                    // Inserts a reaction only when this user has none on the entity, then sets its
                    // Type, so a second Add with another type replaces the first reaction instead
                    // of adding a row.
                    const string sql =
                        "INSERT INTO public.\"UserReactions\" (\"EntityId\"	 ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\")  " +
                        " SELECT :EntityId,:EntityType,:Type ,:UserId,:Hash " +
                        "    WHERE not Exists(SELECT \"Id\" FROM public.\"UserReactions\" uf " +
                        " WHERE uf.\"EntityId\"=:EntityId AND uf.\"EntityType\"=:EntityType AND uf.\"UserId\"=:UserId); " +
                        "UPDATE public.\"UserReactions\" SET \"Type\"=:Type WHERE \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType AND \"UserId\"=:UserId;";
                    // Must run before the upsert, because it captures the types this user had on
                    // the entity other than the new one, which the upsert then overwrites. For
                    // example, a user with type 1 on entity 10 who adds type 2 records 1 here, and
                    // both types are recounted below.
                    previousTypes.UnionWith(connection.Query<int>(
                        "SELECT \"Type\" FROM public.\"UserReactions\" WHERE \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType AND \"UserId\"=:UserId;",
                        request).Where(t => t != type));
                    connection.Execute(sql, request);
                }
            }
            // Recounting runs after the connection is closed and covers every id in the batch for
            // each collected old type, including ids that had no old reaction.
            UpdateMetrics(ids, entityType, type);
            foreach (var previousType in previousTypes)
            {
                UpdateMetrics(ids, entityType, previousType);
            }
        }

        public void UpdateMetrics(long[] ids, EntityTypes entityType, int type)
        { 
            if (ids == null)
            {
                throw new System.ArgumentNullException(nameof(ids));
            }
            foreach (var id in ids)
            { 
                // CalcMetrics runs once per id, so each count list holds only that entity's
                // reaction types.
                var entityIds = new List<long>() {id}; 
                var counts = CalcMetrics(entityIds, entityType);
                // The recounted total for the requested type, or 0 when it has no reactions.
                var countValue = counts.Where(c => c.Type == type).Sum(c => c.Count);
                // The write below uses only the requested type and countValue, so it repeats once
                // per counted row with identical parameters; an entity with no reactions yields an
                // empty list and no write.
                foreach (var cc in counts)
                {
                    if (cc.Type == type)
                    {
                        // Gives the same value as the Sum above, since a single entity has at most
                        // one grouped row per type.
                        countValue = cc.Count;
                    }
                    // Inserts the recounted value only when no counter exists for this entity,
                    // entity type and type, then sets the counter to that value.
                    var sql=
                        "INSERT INTO public.\"UserReactionMetrics\"(\"EntityId\",\"EntityType\",\"Type\",\"Count\") " +
                        "SELECT :EntityId, :EntityType,:Type,:count " +
                        " WHERE not Exists(SELECT uf.\"EntityId\" FROM public.\"UserReactionMetrics\" uf  " +
                        "  WHERE uf.\"EntityId\"=:EntityId AND uf.\"EntityType\"=:EntityType AND uf.\"Type\"=:Type); " +
                        "UPDATE public.\"UserReactionMetrics\" SET \"Count\"=:count WHERE \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType AND \"Type\"=:Type;";
                    // A count of 0 switches to an update only, so an existing counter drops to 0
                    // and no new row is inserted.
                    if (countValue == 0)
                    {
                        sql =
                            "UPDATE public.\"UserReactionMetrics\" SET \"Count\"=:count WHERE \"EntityId\"=:EntityId AND " +
                            " \"EntityType\"=:EntityType AND \"Type\"=:Type";
                    }
                    // A new connection is opened and disposed for each write.
                    using var connection = GetConnection();
                    var request = new
                    {
                        EntityId = id,
                        EntityType = entityType,
                        Type = type,
                        count=countValue
                    };
                    connection.Execute(sql, request);
                }
            }
        }

        public void Remove(long[] ids, long userId, EntityTypes entityType)
        {
            if (ids == null || ids.Length==0)
            {
                return;
            }
            // Ids are numbers joined straight into the IN list, while user and entity type stay
            // parameters; stored counters are not recounted here.
            var idString = string.Join(",", ids);
            var sql = "DELETE FROM public.\"UserReactions\" WHERE \"EntityId\" IN(" + idString +
                      ") AND \"EntityType\"=:EntityType AND \"UserId\"=:UserId;"; 
            using var connection = GetConnection();
            var request = new
            {
                EntityType = entityType,
                UserId = userId
            };
            connection.Execute(sql, request);
        }

        public void Remove(List<long> ids,  EntityTypes entityType)
        { 
            if (ids == null || ids.Count==0)
            {
                return;
            }
            // Deletes the reactions of every user on these entities.
            var idString = string.Join(",", ids);
            var sql = "DELETE FROM public.\"UserReactions\" WHERE \"EntityId\" IN(" + idString +
                      ") AND \"EntityType\"=:EntityType;";
            using var connection = GetConnection();
            var request = new
            {
                EntityType = (int)entityType
            };
            connection.Execute(sql, request);
        }

        /// <summary>
        /// Removes every reaction by this user across all entity types and leaves the counters
        /// unchanged.
        /// </summary>
        public void RemoveAll(long userId)
        {
            var item = new {UserId = userId};
            var sql = "DELETE FROM public.\"UserReactions\" WHERE \"UserId\"=:UserId;";
            using var connection = GetConnection(); 
            connection.Execute(sql, item);
        }

        public void RemoveAll(long userId, EntityTypes entityType)
        {
            var item = new { UserId = userId, entityType = (int)entityType};
            var sql = "DELETE FROM public.\"UserReactions\" WHERE \"UserId\"=:UserId AND \"EntityType\"=:EntityType;";
            using var connection = GetConnection();
            connection.Execute(sql, item);
        }


        public List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId)
        {
            List<string> whereItems = new();
            whereItems.Add("\"UserId\"=:userId AND \"EntityType\"=:entityType");
            // entityId is passed in the parameters even when null, but the clause that uses it is
            // added only when it has a value, so null lists all of the user's reactions of that
            // entity type.
            if (entityId.HasValue)
            {
                whereItems.Add("\"EntityId\" =:entityId");
            }

            var sql = "SELECT \"Id\" ,\"EntityId\" ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\",\"Timestamp\"  " +
                      "FROM public.\"UserReactions\"  " +
                      SqlHelper.GetWhere(whereItems, " AND ");

            var request = new
            {
                userId = userId,
                entityType = (int) entityType,
                entityId = entityId
            };
            using var connection = GetConnection();
            return connection.Query<UserReaction>(sql, request).ToList();
        }

        public List<UserReaction> Get(long userId)
        {
            var sql = "SELECT \"Id\" ,\"EntityId\"	 ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\",\"Timestamp\" " +
                      "FROM public.\"UserReactions\"  where \"UserId\"=:userId";
            var request = new
            {
                userId
            };
            using var connection = GetConnection();
            return connection.Query<UserReaction>(sql, request).ToList();
        }
        /// <summary>
        /// Reads the stored counters, which reflect the last UpdateMetrics call rather than the
        /// current reaction rows.
        /// </summary>
        public List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType)
        {
            if (entityIds == null || entityIds.Count==0)
            {
                return new List<UserReactionCounter>(0);
            }
            var sql =
                "SELECT  \"EntityId\" ,\"EntityType\" ,\"Type\", \"Count\" " +
                "FROM public.\"UserReactionMetrics\"  where \"EntityId\" IN(" + string.Join(",", entityIds) +
                ") AND \"EntityType\"=:entityType;"; 
            using var connection = GetConnection();
            var request = new
            {
                entityType = (int) entityType
            };
            return connection.Query<UserReactionCounter>(sql, request).ToList();
        }

        /// <summary>
        /// Counts live reaction rows grouped by entity, entity type and reaction type; an entity
        /// with no reactions produces no row here, while GetMetrics returns whatever stored counter
        /// rows exist for it.
        /// </summary>
        public List<UserReactionCounter> CalcMetrics(List<long> entityIds, EntityTypes entityType)
        {
            if (entityIds == null || entityIds.Count==0)
            {
                return new List<UserReactionCounter>(0);
            }
            var sql =
                "SELECT  \"EntityId\" ,\"EntityType\" ,\"Type\", Count(*) AS Count " +
                "FROM public.\"UserReactions\"  where \"EntityId\" IN(" + string.Join(",", entityIds) +
                ") AND \"EntityType\"=:entityType GROUP BY \"EntityId\" ,\"EntityType\" ,\"Type\"";
            using var connection = GetConnection();
            var request = new
            {
                entityType = (int) entityType
            };
            return connection.Query<UserReactionCounter>(sql, request).ToList();
        }
    }
}
