/*
 * Reads and writes user groups and their links to entities in PostgreSQL through Dapper. Each
 * method opens and disposes its own connection. Adding or removing a link also stamps the group's
 * ChangedAt in the same command. Get and GetCount share GetConditions: it builds both the WHERE
 * fragments and the DynamicParameters they refer to, and the same parameter object must reach the
 * query. Id lists are written into the SQL as comma-joined numbers, and method guards return empty
 * lists when the main id list has no items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Groups;

namespace Storage.Dal.Postgre.Impl.Groups
{
    public sealed class GroupRepository : RepositoryBase, IGroupRepository
    {
        /// <summary>
        /// Shared column list for the group queries. Callers append a WHERE clause after it, and
        /// the conditions refer to the g alias.
        /// </summary>
        private const string Select = "SELECT  g.\"Color\" " +
                                                ",g.\"Id\" " +
                                                ",g.\"OwnerId\" " +
                                                ",g.\"Name\" " +
                                                ",g.\"EntityType\" " +
                                                ",g.\"CustomerId\" " +
                                                ",g.\"ParentId\"" +
                                                ",g.\"CreatedAt\"" +
                                                ",g.\"ChangedAt\"" +
                                                ",g.\"Uid\" " +
                                                " FROM public.\"Groups\" as g";

        public GroupRepository(IConnectionProvider connectionProvider) : base(
            connectionProvider,
            Server.Dal.ConstsRepositories.StorageServerConnection)
        {
        }

        public void RemoveRelation(long groupId, long entityId)
        {
            var parameters = new
            {
                groupId,
                entityId
            };

            using var context = GetConnection();
            // Runs two statements in one command: it removes the link and then stamps ChangedAt
            // with the current UTC time. The group is stamped even when no link existed. The
            // scalar result is discarded.
            context.ExecuteScalar<long>(
                "DELETE FROM public.\"GroupEntityRelations\" WHERE " +
                " \"GroupId\"=:groupId AND \"EntityId\"=:entityId;" +
                "update public.\"Groups\" set \"ChangedAt\"=timezone('utc', now()) WHERE \"Id\"=:groupId;",
                parameters,
                commandType: CommandType.Text);
        }

        public void AddRelation(long groupId, long entityId)
        {
            var parameters = new
            {
                groupId,
                entityId
            };

            using var context = GetConnection();
            // The NOT EXISTS guard keeps a repeated AddRelation from inserting the same
            // group/entity pair twice. ChangedAt is updated whether or not a row was inserted.
            context.ExecuteScalar<long>(
                "INSERT INTO public.\"GroupEntityRelations\" (\"GroupId\" ,\"EntityId\" ) " +
                " SELECT :groupId,:entityId WHERE NOT EXISTS(SELECT ger.\"GroupId\" " +
                " FROM public.\"GroupEntityRelations\" ger where ger.\"GroupId\"=:GroupId AND \"EntityId\"=:EntityId);" +
                "update public.\"Groups\" set \"ChangedAt\"=timezone('utc', now()) " +
                " WHERE \"Id\"=:groupId;",
                parameters,
                commandType: CommandType.Text);
        }

        public void Delete(long id)
        {
            var parameters = new
            {
                id
            };

            using var context = GetConnection();
            // Removes the group row and then every link of that group. Groups whose ParentId
            // points at this id are not touched.
            context.ExecuteScalar<long>(
                "DELETE FROM public.\"Groups\" WHERE " +
                " \"Id\"=:id;" +
                "DELETE FROM public.\"GroupEntityRelations\" WHERE \"GroupId\"=:id;",
                parameters,
                commandType: CommandType.Text);
        }

        public List<long> GetRelations(long groupId)
        {
            var parameters = new
            {
                groupId
            };

            using var context = GetConnection();
            // Returns the entity ids linked to one group, or an empty list when there are none.
            return context.Query<long>(
                    "SELECT \"EntityId\" " +
                    " FROM public.\"GroupEntityRelations\" WHERE " +
                    " \"GroupId\"=:groupId",
                    parameters,
                    commandType: CommandType.Text)
                .ToList();
        }
        
        public List<GroupRelation> GetRelations(ICollection<long> groupIds, ICollection<long> entityIds = null)
        {
            // Without group ids there is nothing to filter on, so the method returns early without
            // querying the database.
            if (!groupIds.FastAny())
            {
                return new List<GroupRelation>(0);
            }

            var cond = new List<string>(2);
            // Ids go into the SQL text. For example, groupIds {3,7} and entityIds {10} give
            // "GroupId" IN (3,7) AND "EntityId" IN (10). When entityIds has no items, every link
            // of those groups is returned.
            cond.Add("\"GroupId\" IN (" + string.Join(",", groupIds) + ")");

            if (entityIds.FastAny())
            {
                cond.Add("\"EntityId\" IN (" + string.Join(",", entityIds) + ")");
            }
            
            var sql = "SELECT \"GroupId\",\"EntityId\" " +
                      " FROM public.\"GroupEntityRelations\" " + SqlHelper.GetWhere(cond, " AND ") + "  ";
            using var context = GetConnection();
            return context.Query<GroupRelation>(
                    sql,
                    null,
                    commandType: CommandType.Text)
                .ToList();
        }

        public GroupEntity Save(GroupEntity item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            // A blank Uid is replaced by a new GUID string before the insert, so every new group
            // gets one.
            if (string.IsNullOrWhiteSpace(item.Uid))
            {
                item.Uid = Guid.NewGuid().ToString();
            }

            var con = GetConnection();
            try
            {
                var param = new
                {
                    item.Name,
                    item.Id,
                    item.Uid,
                    item.CustomerId,
                    item.ParentId,
                    EntityType = (int) item.EntityType,
                    item.OwnerId,
                    item.Color
                };

                // An Id of 0 means a new row, and RETURNING hands back the generated Id. Any other
                // Id is treated as an existing row.
                if (item.Id == 0)
                {
                    item.Id = con.ExecuteScalar<long>(
                        "INSERT INTO public.\"Groups\" (\"Uid\" ,\"Color\" ,\"OwnerId\" ,\"Name\" ,\"EntityType\" ,\"CustomerId\" ,\"ParentId\") " +
                        " VALUES (:Uid,:Color,:OwnerId,:Name ,:EntityType ,:CustomerId ,:ParentId) RETURNING \"Id\";", param,
                        commandType: CommandType.Text);
                }
                else
                {
                    // An update writes only Color and Name. OwnerId, CustomerId, ParentId,
                    // EntityType and Uid keep their stored values even if the item carries new
                    // ones.
                    con.ExecuteScalar<long>(
                        "UPDATE public.\"Groups\" SET \"Color\"=:Color,\"Name\"=:Name WHERE \"Id\"=:Id",
                        param,
                        commandType: CommandType.Text);
                }

                return item;
            }
            finally
            {
                // Dispose runs in finally, so the connection is released even when the insert or
                // update throws.
                con?.Dispose();
            }
        }

        public List<GroupEntity> Get(GroupRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var p = new DynamicParameters();
            // GetConditions fills p with the parameters that its fragments reference, so p must be
            // the object passed to Query.
            var cond = GetConditions(request, p);

            var sql = Select + " " + SqlHelper.GetWhere(cond, " AND ");
            using var context = GetConnection();
            return context.Query<GroupEntity>(
                    sql,
                    p,
                    commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Every group of the customer; the Groups table keeps no type besides the entity type, so that is the TypeId
        /// the caller filters by.
        /// </summary>
        public List<GroupEntity> Get(long customerId)
        {
            // The customer filter is bound as a parameter. No owner or id condition applies here,
            // unlike the queries built on Select.
            const string sql = "SELECT g.\"Color\",g.\"Id\",g.\"OwnerId\",g.\"Name\",g.\"EntityType\",g.\"EntityType\" AS \"TypeId\"," +
                               "g.\"CustomerId\",g.\"ParentId\",g.\"CreatedAt\",g.\"ChangedAt\",g.\"Uid\" " +
                               "FROM public.\"Groups\" as g WHERE g.\"CustomerId\"=:customerId";
            using var context = GetConnection();
            return context.Query<GroupEntity>(
                    sql,
                    new { customerId },
                    commandType: CommandType.Text)
                .ToList();
        }

        public List<GroupEntity> GetByOwnerId(long userId)
        {
            var p = new DynamicParameters();

            var cond = new List<string>();
            // The user id is formatted into the SQL as a number. The empty DynamicParameters
            // object only satisfies the Query signature.
            cond.Add($"g.\"OwnerId\"={userId}");

            var sql = Select + " " + SqlHelper.GetWhere(cond, " AND ");
            using var context = GetConnection();
            return context.Query<GroupEntity>(
                    sql,
                    p,
                    commandType: CommandType.Text)
                .ToList();
        }

        public List<Counters> GetCount(GroupRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // Without group ids the method returns early. The id list is then used by
            // GetConditions together with the owner test, following the same DoNotConcat rule as
            // Get.
            if (!request.Ids.FastAny())
            {
                return new List<Counters>(0);
            }
            
            var p = new DynamicParameters();
            var cond = GetConditions(request, p);
            var join = string.Empty;
            
            if (request.EntityTypes == EntityTypes.Contact)
            {
                // For contacts, the inner join counts only the links whose entity exists in
                // Contacts.
                join = "INNER JOIN public.\"Contacts\" as c ON c.\"Id\"=ge.\"EntityId\"";
            }

            // Counts links per group. A group with no matching links gets no row, not a row with a
            // zero count.
            var sql = $"SELECT ge.\"GroupId\" as \"Id\",COUNT(ge.\"GroupId\") as \"TotalCount\" FROM public.\"GroupEntityRelations\"  as ge"+
                      $" INNER JOIN public.\"Groups\" as g ON g.\"Id\"=ge.\"GroupId\"" +
                      $" {join} {SqlHelper.GetWhere(cond, " AND ")} GROUP BY ge.\"GroupId\"";
            using var context = GetConnection();
            return context.Query<Counters>(
                    sql,
                    p,
                    commandType: CommandType.Text)
                .ToList();
        }
        
        private static List<string> GetConditions(GroupRequest request,
            DynamicParameters p)
        {
            var cond = new List<string>();

            var or = new List<string>();
            // The owner test is always present, so request.User must be set. Other conditions are
            // added with AND.
            or.Add($"g.\"OwnerId\"={request.User.Id}");
            
            if (request.Ids.FastAny())
            {
                // For user 5 and Ids {1,2}, DoNotConcat gives g."Id" in(1,2) AND (g."OwnerId"=5),
                // which keeps only the user's own listed groups. Without DoNotConcat the result is
                // (g."OwnerId"=5 OR g."Id" in(1,2)), which adds the listed groups to the user's
                // own groups.
                if (request.DoNotConcat)
                {
                    cond.Add("g.\"Id\" in(" + string.Join(",", request.Ids) + ")");
                }
                else
                {
                    or.Add("g.\"Id\" in(" + string.Join(",", request.Ids) + ")");
                }
            }
            
            var orSql = string.Join(" OR ", or);
            cond.Add("(" + orSql + ")");
            
            if (request.EntityIds.FastAny())
            {
                // A group passes if it links to at least one of the entity ids, which are bound as
                // an array and compared with ANY.
                cond.Add(
                    "EXISTS(SELECT * FROM public.\"GroupEntityRelations\" ger where ger.\"GroupId\" = g.\"Id\" AND ger.\"EntityId\"=ANY(@entityIds))");
                p.Add("@entityIds", request.EntityIds.ToArray());
            }

            if (request.EntityTypes != null)
            {
                // The enum is compared by its integer value, matching the int that Save stores.
                cond.Add($"g.\"EntityType\"={(int) request.EntityTypes}");
            }

            if (!string.IsNullOrWhiteSpace(request.Like))
            {
                // A contains match: "abc" becomes "%abc%", and ILIKE ignores case.
                p.Add(":like", "%" + request.Like + "%");
                cond.Add($"g.\"Name\" ILike :like");
            }

            return cond;
        }

        public List<GroupEntity> GetByIds(ICollection<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<GroupEntity>();
            }

            var p = new { };

            // Ids are inlined the same way. The unqualified "Id" resolves to g."Id" because Groups
            // is the only table in Select.
            var sql = Select + " where \"Id\" in(" + string.Join(",", ids) + ")";
            using var context = GetConnection();
            return context.Query<GroupEntity>(
                    sql,
                    p,
                    commandType: CommandType.Text)
                .ToList();
        }
    }
}
