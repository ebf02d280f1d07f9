/*
 * Stores user-defined views attached to an entity (entity id plus entity type), with each user's
 * display position kept in a separate "CustomViewOrders" table. Every read goes through the shared
 * Select, which joins the order rows for :UserId, so each read must supply UserId and gets that
 * user's order, or the view's own Order when the user has none. Save inserts a new view together
 * with an order row for its owner, after shifting the owner's later positions, or updates the
 * content of an existing view. ChangeOrder moves a view for one user, and the Remove methods
 * delete views together with their order rows. Default views are the ones owned by id -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal;
using Storage.Server.Dal.CustomViews;


namespace Storage.Dal.Postgre.Impl.CustomViews
{
    public sealed class CustomViewRepository : RepositoryBase, ICustomViewRepository
    {
        /// <summary>
        /// The LEFT JOIN keeps views that have no order row for this user, and COALESCE then falls
        /// back to the view's own Order. "Value" is returned as "Json" so it maps onto the Json
        /// property.
        /// </summary>
        private const string Select = """
                                      SELECT 
                                      cw."Id", 
                                      cw."Name", 
                                      cw."IconId", 
                                      cw."OwnerId", 
                                      cw."IsDefault", 
                                      cw."IsPrivate", 
                                       COALESCE(cvo."Order", cw."Order") as "Order", 
                                      cw."EntityId", 
                                      cw."EntityType", 
                                      cw."Type", 
                                      cw."Value" as "Json"
                                      FROM public."CustomViews" cw
                                      LEFT JOIN public."CustomViewOrders" cvo 
                                          ON cw."Id" = cvo."CustomViewId" 
                                          AND cvo."UserId" = :UserId 
                                      """;

        public CustomViewRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.StorageServerConnection)
        {
        }

        public CustomView Save(CustomView item)
        {
            ArgumentNullException.ThrowIfNull(item);
            // Timestamp is set before the key is built, so the hash differs on every save even
            // when all the other fields are the same.
            item.Timestamp = DateTime.Now;
            // The key is the underscore-joined entity id, entity type, owner, name, type and
            // timestamp, such as "5_{type}_7_Main_{type}_{timestamp}"; its SHA-1 hash, from
            // StringHelper, is what goes into "Hash".
            string key =
                $"{item.EntityId}_{item.EntityType}_{item.OwnerId}_{item.Name}_{item.Type}_{item.Timestamp}";
            // Runs before the insert: the owner's order rows at or after the requested position for
            // the same entity are pushed one step down, so the new view can take that slot and the
            // ones after it keep distinct positions.
            const string decreaseOrders = """
                                          UPDATE public."CustomViewOrders" cvo
                                          SET "Order" = cvo."Order" + 1
                                          FROM public."CustomViews" cv
                                          WHERE cvo."CustomViewId" = cv."Id"
                                            AND cvo."Order" >=:Order 
                                            AND cvo."UserId" = :OwnerId 
                                            AND cvo."Order" >= :Order 
                                            AND cv."EntityId" = :EntityId 
                                            AND cv."EntityType" = :EntityType; 
                                          """;
            // EntityType is passed as its int value because the columns store it as a number.
            var param = new
            {
                Value = item.Json,
                Id = item.Id,
                EntityId = item.EntityId,
                EntityType = (int)item.EntityType,
                OwnerId = item.OwnerId,
                Type = item.Type,
                Name = item.Name,
                IconId = item.IconId,
                Order = item.Order,
                IsPrivate = item.IsPrivate,
                IsDefault = item.IsDefault,
                Hash = StringHelper.GetSha1Hash(key)
            };

            using var connection = GetConnection();
            string sql;
            if (item.Id == 0)
            {
                // The order shift and the insert run as one batch on the same connection, so the
                // shift happens before the new view takes the requested position; the scalar read
                // back is the Id returned by the insert.
                sql = decreaseOrders + """
                                            INSERT INTO public."CustomViews" ("Hash" ,"Type" ,"EntityId","EntityType" ,"OwnerId" ,"Value" , "Name", "IconId", "Order", "IsDefault", "IsPrivate")
                                            SELECT :Hash,:Type,:EntityId,:EntityType,:OwnerId,:Value,:Name,:IconId,:Order, :IsDefault, :IsPrivate RETURNING "Id"; 
                      """;

                long id = connection.ExecuteScalar<long>(sql, param);
                item.Id = id;

                // The owner gets an order row at the requested position, so Select shows the new
                // view there for the owner; other users fall back to the view's own Order.
                if (id > 0)
                {
                    connection.Execute("""
                                       INSERT INTO public."CustomViewOrders" ("CustomViewId", "UserId", "Order","EntityId","EntityType" ) VALUES (:InsertedId, :OwnerId, :Order, :EntityId, :EntityType);
                                       """, new { InsertedId = id, OwnerId = param.OwnerId, Order = param.Order, EntityId = item.EntityId, EntityType = (int)item.EntityType });
                }
            }
            else
            {
                // Only the content fields and IsPrivate change; Order, Type, EntityId, EntityType,
                // OwnerId and IsDefault keep their stored values, and positions are changed only
                // through ChangeOrder.
                sql =
                    """
                    UPDATE public."CustomViews" SET "Value"=:Value, "Name"=:Name, "IconId"=:IconId, "Hash"=:Hash,  "IsPrivate" =:IsPrivate WHERE "Id"=:Id;
                    """;

                connection.ExecuteScalar<long>(sql, param);
            }

            // The payload is cleared on the returned object, so the caller's item no longer
            // carries its Json after saving.
            item.Json = null;
            return item;
        }

        public void UpdateValue(long id, string json)
        {
            const string sql = """
                               UPDATE public."CustomViews" SET "Value" = :Value WHERE "Id" =:Id ;
                               """;

            var param = new
            {
                Value = json,
                Id = id
            };
            using var connection = GetConnection();
            connection.Query(sql, param);
        }

        /// <summary>
        /// In one batch, first every other view of the same entity for this user at or after the
        /// target position moves down one, then this user's order row for the view is inserted or
        /// overwritten, which needs a unique key on ("CustomViewId", "UserId"). Example: A=1, B=2,
        /// C=3, moving C to 1 gives A=2, B=3, C=1; the old slot of the moved view is not closed up.
        /// An unknown id leaves target_view empty, so nothing changes.
        /// </summary>
        public void ChangeOrder(long id, long order, long userId)
        {
            var param = new
            {
                Id = id,
                Order = order,
                UserId = userId
            };

            string sql = @"
WITH target_view AS (
	SELECT ""EntityId"", ""EntityType""
	FROM public.""CustomViews""
	WHERE ""Id"" = :Id
)
UPDATE public.""CustomViewOrders"" cvo
SET ""Order"" = cvo.""Order"" + 1
FROM target_view tv
WHERE cvo.""UserId"" = :UserId 
  AND cvo.""EntityId"" = tv.""EntityId""  
  AND cvo.""EntityType"" = tv.""EntityType"" 
  AND cvo.""Order"" >= :Order 
  AND cvo.""CustomViewId"" <> :Id;

INSERT INTO public.""CustomViewOrders"" (""CustomViewId"", ""UserId"", ""Order"", ""EntityId"", ""EntityType"") 
SELECT cv.""Id"", :UserId, :Order, cv.""EntityId"", cv.""EntityType""
FROM public.""CustomViews"" cv 
WHERE cv.""Id"" = :Id 
ON CONFLICT (""CustomViewId"", ""UserId"") DO UPDATE SET ""Order"" = EXCLUDED.""Order"";";

            using var connection = GetConnection();
            connection.Execute(sql, param);
        }

        /// <summary>
        /// UserId is only used by the join, so the Order returned is that user's; the result is
        /// null when no view has the id.
        /// </summary>
        public CustomView Get(long id, long userId)
        {
            List<string> conditions =
            [
                "cw.\"Id\" = :Id",
            ];
            
            var param = new { Id = id, UserId = userId};
            string sql = $"{Select} {SqlHelper.GetWhere(conditions)} limit 1";
            using var connection = GetConnection();
            return connection.Query<CustomView>(sql, param).FirstOrDefault();
        }

        /// <summary>
        /// Each filter is added only when it is given; parameters for filters that are left out are
        /// still bound but not referenced.
        /// </summary>
        public List<CustomView> GetByOwner(long userId, EntityTypes? entityType = null, List<long> entityIds = null, string type = null)
        {
            List<string> conditions = ["cw.\"OwnerId\" = :UserId"];
            if (entityType.HasValue)
            {
                conditions.Add("cw.\"EntityType\" = :EntityType");
            }

            if (entityIds.FastAny())
            {
                // The list is bound as one array parameter and expanded with unnest; the condition
                // is added only when FastAny reports items, so a null or empty list means no
                // entity filter.
                conditions.Add("cw.\"EntityId\" IN (SELECT unnest(:EntityIds))");
            }

            if (!string.IsNullOrEmpty(type))
            {
                conditions.Add("\"Type\"=:Type");
            }

            var param = new
            {
                UserId = userId, EntityType = (int?)entityType, EntityIds = entityIds, Type = type
            };
            string sql = $"{Select} {SqlHelper.GetWhere(conditions)};";
            using var connection = GetConnection();
            return connection.Query<CustomView>(sql, param).ToList();
        }

        public List<ShortCustomView> GetShortItems(List<long> entityIds, EntityTypes entityType, long userId)
        {
            return Get<ShortCustomView>(entityIds, entityType, userId);
        }

        public List<CustomView> GetByEntityIds(List<long> entityIds, EntityTypes entityType, long userId)
        {
            return Get<CustomView>(entityIds, entityType, userId);
        }

        /// <summary>
        /// AND binds tighter than OR, so the appended clause means "a private view owned by this
        /// user, or any public view"; the parentheses keep it from loosening the earlier
        /// conditions. Columns map onto T by name, so ShortCustomView receives only the properties
        /// it declares.
        /// </summary>
        private List<T> Get<T>(List<long> entityIds, EntityTypes entityType, long userId) where T : class
        {
            List<string> conditions = ["cw.\"EntityType\" = :EntityType"];
            if (entityIds.FastAny())
            {
                conditions.Add("cw.\"EntityId\" IN (SELECT unnest(:EntityIds))");
            }

            string where = " " + SqlHelper.GetWhere(conditions) +
                                @" and (cw.""IsPrivate"" = true and cw.""OwnerId"" = :UserId or cw.""IsPrivate"" = false) ";

            var param = new { UserId = userId, EntityType = (int)entityType, EntityIds = entityIds };
            string sql = $"{Select} {where} ;";
            using var connection = GetConnection();
            return connection.Query<T>(sql, param).ToList();
        }

        /// <summary>
        /// Default views are those owned by id -1, and the same -1 is used as UserId for the join,
        /// so their order comes from -1's order rows or from the views' own Order.
        /// </summary>
        public List<CustomView> GetDefaultItems(EntityTypes entityType, string[] types = null)
        {
            List<string> conditions =
            [
                "cw.\"EntityType\" = :EntityType",
                "cw.\"OwnerId\" = :UserId",
            ];
            if (types.FastAny())
            {
                conditions.Add("cw.\"Type\" IN (SELECT unnest(:Types))");
            }

            var param = new { EntityType = (int)entityType, Types = types, 
                UserId = -1
            };
            
            string sql = $"{Select} {SqlHelper.GetWhere(conditions)};";
            using var connection = GetConnection();
            return connection.Query<CustomView>(sql, param).ToList();
        }

        /// <summary>
        /// Deletes the view and the order rows of every user for it in one batch.
        /// </summary>
        public void Remove(long id)
        {
            const string sql = """
                               DELETE FROM public."CustomViews" WHERE "Id"= :Id ;
                               DELETE FROM public."CustomViewOrders" WHERE "CustomViewId" = :Id ;
                               """;
            var param = new
            {
                Id = id
            };
            using var connection = GetConnection();
            connection.Query(sql, param);
        }

        /// <summary>
        /// The ids are put into the SQL text as numbers; order rows are matched by the entity
        /// columns stored on them, not through the views they belong to.
        /// </summary>
        public void RemoveByEntity(long entityId, EntityTypes type)
        {
            string sql = $"""
                          DELETE FROM public."CustomViews" WHERE "EntityId"={entityId} and "EntityType"={(int)type} ;
                          """ +
                         $"""
                          DELETE FROM public."CustomViewOrders" WHERE "EntityId"={entityId} and "EntityType"={(int)type}; 
                          """;
            using var connection = GetConnection();
            connection.Query(sql);
        }
    }
}
