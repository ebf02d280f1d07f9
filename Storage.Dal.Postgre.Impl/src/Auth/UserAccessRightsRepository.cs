/*
 * Reads, writes and deletes access-right rows in the PostgreSQL "UserAccessRights" table through
 * Dapper, and some reads also draw on "RoleAccessRights" and "RoleUserRelations". Each method
 * opens its own connection from the base class and disposes it before returning, so no connection
 * or state is shared between calls. Reads alias "UserId" or "RoleId" to PrincipalId so both tables
 * map onto the same result types. Combined reads tag each row with a Kind column, 1 for user rows
 * and 0 for role rows. Most methods return an empty result or false for an empty id collection
 * without touching the database.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Storage.Dal.Postgre.Impl.Auth
{
    public sealed class UserAccessRightsRepository : RepositoryBase, IUserAccessRightsRepository
    {
        /// <summary>
        /// Passes the provider and the StorageServerConnection name to the base class, which
        /// supplies every connection this repository opens.
        /// </summary>
        public UserAccessRightsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        /// <summary>
        /// Upserts each item by building an UPDATE of the row keyed by (UserId, EntityId,
        /// EntityType), followed by an INSERT guarded by NOT EXISTS. The caller's list is returned
        /// unchanged, and nothing is read back from the database.
        /// </summary>
        public List<UserAccessRight> Save(List<UserAccessRight> items)
        {

            // A null list returns null and an empty list returns itself, so neither case opens a
            // connection.
            if (items == null)
            {
                return null;
            }

            if (!items.FastAny())
            {
                return items;
            }


            List<string> invokesList = new List<string>();
            foreach (var i in items)
            {
                // The enum is cast to int because its value is written into the SQL text as a
                // number.
                var type = (int)i.Type;
                // Example: for PrincipalId 5, EntityId 7, EntityType 2 and Type 1, an existing
                // (5,7,2) row gets Type 1 and the INSERT adds nothing. A missing row makes the
                // UPDATE affect zero rows, and the INSERT then adds (5,7,2,1,OwnerId). OwnerId is
                // written only on insert, so an existing row keeps its owner.
                var sqlStr = $" UPDATE public.\"UserAccessRights\" " +
                    $" SET \"UserId\" = {i.PrincipalId}, \"EntityId\" ={i.EntityId}, \"EntityType\" = {i.EntityType}, \"Type\" = {type} " +
                    $" WHERE \"UserId\" = {i.PrincipalId} AND \"EntityId\" =  {i.EntityId} AND \"EntityType\" = {i.EntityType};" +
                    $" INSERT INTO public.\"UserAccessRights\" (\"UserId\", \"EntityId\", \"EntityType\", \"Type\",\"OwnerId\") " +
                    $" SELECT {i.PrincipalId}, {i.EntityId},{i.EntityType}, {type},{i.OwnerId}" +
                    $" WHERE NOT EXISTS(SELECT \"UserId\" FROM public.\"UserAccessRights\" as ua" +
                    $" WHERE ua.\"UserId\" = {i.PrincipalId} AND ua.\"EntityId\" =  {i.EntityId} AND ua.\"EntityType\" = {i.EntityType});" +
                    $" ";

                invokesList.Add(sqlStr);
            }

            if (invokesList.FastAny())
            {
                using (var db = GetConnection())
                {
                    // All per-item statements go into one anonymous DO block. The batch is sent in
                    // one round trip and runs as a single server statement, so an error in any
                    // item undoes the changes of the others.
                    var sqlQuery = "DO $$ BEGIN "
                          + string.Join(Environment.NewLine, invokesList)
                          + " END $$;";

                    db.Execute(sqlQuery);
                }
            }

            return items;
        }


        /// <summary>
        /// Returns every row recorded with this OwnerId for the entity type, with both values
        /// passed as bound parameters.
        /// </summary>
        public List<UserAccessRight> GetByOwner(long ownerId, EntityTypes entityType)
        {
            var query = "SELECT \"UserId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" FROM public.\"UserAccessRights\" " +
                " where \"OwnerId\" =:ownerId AND \"EntityType\" = :entityType";

            using (var connection = GetConnection())
            {
                return connection.Query<UserAccessRight>(query, new { ownerId, entityType = (int)entityType })
                    .ToList();
            }
        }

        /// <summary>
        /// The ids are matched against "UserId", not "OwnerId", by inlining them into an IN list;
        /// for example, {3, 8} becomes IN(3,8).
        /// </summary>
        public List<UserAccessRight> GetByUser(ICollection<long> ownerIds, EntityTypes entityType)
        {
            if (!ownerIds.FastAny())
            {
                return new List<UserAccessRight>(0);
            }
            var query = "SELECT" +
                "\"UserId\" as PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\" " +
                " FROM public.\"UserAccessRights\" " +
                " where \"UserId\"  IN(" + string.Join(",", ownerIds) + ") AND \"EntityType\" = :entityType";

            using (var connection = GetConnection())
            {
                return connection.Query<UserAccessRight>(query, new { entityType = (int)entityType })
                    .ToList();
            }
        }

        /// <summary>
        /// Builds up to two SELECTs, one over user grants and one over role grants, and joins them
        /// with UNION. An empty result comes back only when both id sets are empty. UNION drops
        /// duplicate rows, while Kind keeps a user row and a role row that share an id apart.
        /// </summary>
        public async Task<IEnumerable<CommonAccessRight>> GetCommonByUserAsync(ICollection<long> ownerIds, ICollection<long> roleIds, EntityTypes entityType)
        {

            if (!ownerIds.FastAny() && !roleIds.FastAny())
            {
                return Array.Empty<CommonAccessRight>();
            }

            var queries = new List<string>(2);
            if (ownerIds != null && ownerIds.FastAny())
            {
                var conditions = new List<string>(1);
                // A single id is inlined as a literal, so {42} becomes "UserId"=42. More ids are
                // passed as an array and expanded with unnest.
                if (ownerIds.Count == 1)
                {
                    conditions.Add( $"\"UserId\"={ownerIds.FirstOrDefault()} AND \"EntityType\" = :entityType");
                }
                else {
                    conditions.Add("\"UserId\"  IN(SELECT unnest(:ownerIds)) AND \"EntityType\" = :entityType");
                }

                queries.Add("SELECT" +
                "\"UserId\" as PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\", 1 AS \"Kind\" " +
                " FROM public.\"UserAccessRights\"  " + SqlHelper.GetWhere(conditions, " AND "));
            }
            // The role part is added only when role ids exist, so the query may be a single SELECT
            // with no UNION.
            if (roleIds.FastAny())
            {

                queries.Add("SELECT " +
                 "\"RoleId\" as PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\" , 0 AS \"Kind\"" +
                " FROM public.\"RoleAccessRights\" " +
                " where \"RoleId\" IN (SELECT unnest(:roleIds)) and \"EntityType\"=:entityType");
            }
            var query = string.Join(" UNION ", queries);

            using (var connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                // Both collections are always given in the parameter object, even when the SQL
                // names only one of them.
                return await connection.QueryAsync<CommonAccessRight>(query, new
                {
                    entityType = (int)entityType,
                    roleIds,
                    ownerIds
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns all user and role grants on the given entities of one type, merged by UNION and
        /// tagged through Kind.
        /// </summary>
        public async Task<IEnumerable<CommonAccessRight>> GetCommonAsync(EntityTypes entityType, ICollection<long> entityIds)
        {
            if (!entityIds.FastAny())
            {
                return ArraySegment<CommonAccessRight>.Empty;
            }

            var query = "SELECT " +
                "\"UserId\" AS PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\", 1 AS \"Kind\"" +
                " FROM public.\"UserAccessRights\" " +
                "  WHERE \"EntityType\" = :entityType AND \"EntityId\" IN (SELECT unnest(:entityIds))" +
                " UNION " +
                " SELECT" +
                " \"RoleId\" as PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\" , 0 AS \"Kind\"" +
                " FROM public.\"RoleAccessRights\" " +
                " where \"EntityId\" IN (SELECT unnest(:entityIds)) and \"EntityType\"=:entityType";

            using (var connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                return await connection.QueryAsync<CommonAccessRight>(query, new { entityType = (int)entityType, entityIds })
                   .ConfigureAwait(false);
            }
        }


        /// <summary>
        /// The ids are copied to an array unless they already are a long[]. They are then inlined
        /// into the IN list, and rows are filtered by user and entity type.
        /// </summary>
        public async Task<IEnumerable<UserAccessRight>> GetAsync(long userId, EntityTypes entityType, ICollection<long> entityIds, ISessionContext context = null)
        {

            var eIds = (entityIds as long[]) ?? entityIds.ToArray();
            if (!eIds.FastAny())
            {
                return new List<UserAccessRight>(0);
            }

            var inQry = string.Join(",", eIds);
            var query = "SELECT " +
                 "\"UserId\" AS PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                 "\"Type\"," +
               "\"Timestamp\"," +
               "\"OwnerId\"" +
               "FROM public.\"UserAccessRights\" " +
               "  WHERE \"UserId\" = :userId AND \"EntityType\" = :entityType " +
               "AND \"EntityId\" IN (" + inQry + ")";

            using (var connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                return await connection.QueryAsync<UserAccessRight>(query, new { userId, entityType = (int)entityType, eIds })
                  .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Wraps the single id in a one-element list and defers to the collection overload.
        /// </summary>
        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId)
        {
            return Get(entityType, new List<long>(1) { entityId });
        }

        /// <summary>
        /// Returns the direct user grants on the listed entities; role grants are not read here.
        /// </summary>
        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, ICollection<long> entityIds)
        {
            if (!entityIds.FastAny())
            {
                return ArraySegment<UserAccessRight>.Empty;
            }

            var query = "SELECT " +
                "\"UserId\" AS PrincipalId," +
                "\"EntityId\"," +
                "\"EntityType\"," +
                "\"Type\"," +
                "\"Timestamp\"," +
                "\"OwnerId\"" +
                " FROM public.\"UserAccessRights\" " +
                "  WHERE \"EntityType\" = :entityType AND \"EntityId\" IN (" + string.Join(",", entityIds) + ")";

            using (var connection = GetConnection())
            {
                return connection.Query<UserAccessRight>(query, new { entityType = (int)entityType });
            }
        }

        /// <summary>
        /// Collects users who reach an entity either through a role grant joined to
        /// RoleUserRelations on RoleId or through a direct grant. Example: if user 4 belongs to
        /// role 9, role 9 is granted entity 7, and user 4 is also granted entity 7 directly, UNION
        /// returns 4 once.
        /// </summary>
        public List<long> GetUserWhoHasAccessRights(EntityTypes type, ICollection<long> entityIds)
        {
            if (!entityIds.FastAny())
            {
                return new List<long>(0);
            }

            // The same inlined id list is used in both halves of the query.
            var ids = string.Join(",", entityIds);

            var query = "SELECT DISTINCT ru.\"UserId\" FROM public.\"RoleAccessRights\" as ra " +
                " JOIN public.\"RoleUserRelations\" as " +
                " ru " +
                " on ru.\"RoleId\"=ra.\"RoleId\" where " +
                " ra.\"EntityType\"=:Type and ra.\"EntityId\" IN(" + ids + ") UNION (SELECT \"UserId\" FROM public.\"UserAccessRights\" AS ua  " +
                " where  ua.\"EntityType\"=:Type and ua.\"EntityId\" IN(" + ids + "))";

            using (var db = GetConnection())
            {
                return db.Query<long>(query, new { Type = (int)type }).ToList();
            }

        }

        /// <summary>
        /// Lists users with direct grants on one entity; membership through roles is not included.
        /// </summary>
        public List<long> GetUsersByEntity(EntityTypes entityType, long entityId)
        {

            var query = "SELECT \"UserId\" FROM public.\"UserAccessRights\" WHERE \"EntityId\" = :id AND \"EntityType\" = :type";

            using (var connection = GetConnection())
            {
                return connection.Query<long>(query, new { id = entityId, type = entityType })
                    .ToList();
            }
        }

        /// <summary>
        /// Removes every user grant on the listed entities of the type and leaves role grants
        /// untouched. Returns true when at least one row was deleted, and false for empty input or
        /// when nothing matched.
        /// </summary>
        public bool Delete(EntityTypes entityType, ICollection<long> entityIds)
        {
            if (!entityIds.FastAny())
            {
                return false;
            }

            var ids = string.Join(",", entityIds);
            var query = "DELETE FROM public.\"UserAccessRights\" " +
                  "WHERE \"EntityType\" = :entityType AND \"EntityId\" IN (" + ids + ")";

            using (var connection = GetConnection())
            {
                return connection.Execute(query, new { entityType }) > 0;
            }
        }

        /// <summary>
        /// Removes the grants that the listed users hold on one entity. The true or false result
        /// follows the same rule as the overload above.
        /// </summary>
        public bool Delete(EntityTypes entityType, long entityId, ICollection<long> userIds)
        {
            if (!userIds.FastAny())
            {
                return false;
            }

            var ids = string.Join(",", userIds);
            var query = "DELETE FROM public.\"UserAccessRights\" " +
                  "WHERE \"UserId\" IN(" + ids + ") AND \"EntityId\" = :entityId AND \"EntityType\" =:entityType";

            using (var connection = GetConnection())
            {
                return connection.Execute(query, new { entityId = entityId, entityType = entityType }) > 0;
            }
        }

    }
}
