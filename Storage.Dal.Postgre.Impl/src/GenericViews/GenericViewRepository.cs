/*
 * Stores JSON views per owner, keyed by entity id, entity type, owner and view type. Save builds a
 * hash of those four keys and writes by it, so repeated saves of the same combination update one
 * row instead of adding duplicates. GetByOwner reads an owner's views. A missing type or entity
 * list narrows the result to rows where that column is null, rather than widening it.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Views;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Dal.GenericViews;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Common;

namespace Storage.Dal.Postgre.Impl.GenericViews
{
    public sealed class GenericViewRepository : RepositoryBase, IGenericViewRepository
    {

        /// <summary>
        /// Value is aliased to Json so Dapper maps it onto GenericView.Json.
        /// </summary>
        private const string Select = @"SELECT  ""Id"",""Hash"" ,""Type"" ,""EntityId"" ,""OwnerId"" ,""Value"" as ""Json""  ,""EntityType""  FROM public.""GenericViews""";

        public GenericViewRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        { 
        }

        public GenericView Save(GenericView item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // Null parts interpolate as empty strings. With EntityId 5, OwnerId 7 and Type "grid",
            // the key reads "5_<EntityType>_7_grid". A null EntityId leaves the key starting with
            // an underscore.
            var hash = $"{item.EntityId}_{item.EntityType}_{item.OwnerId}_{item.Type}";

            using var cn = GetConnection();
            var param = new
            {
                Value = item.Json,
                item.Id,
                item.EntityId,
                item.EntityType,
                item.OwnerId,
                item.Type,
                Hash = StringHelper.GetSha1Hash(hash)
            };
            if (item.Id == 0)
            {
                // The insert is skipped when a row with the same hash exists. RETURNING then
                // yields no row, and ExecuteScalar<long> gives 0.
                item.Id = cn.ExecuteScalar<long>(@"INSERT INTO public.""GenericViews"" (""Hash"" ,""Type"" ,""EntityId"" ,""OwnerId"" ,""Value"" ,""EntityType"")  SELECT :Hash,:Type,:EntityId,:OwnerId,:Value ,:EntityType WHERE NOT EXISTS(SELECT ""EntityId"" FROM public.""GenericViews"" gv where gv.""Hash""=:Hash) RETURNING ""Id"";", param, commandType: CommandType.Text);
                if (item.Id == 0)
                {
                    // A 0 Id after the insert means the key combination was already stored, so
                    // that row's Value is overwritten and its Id is taken.
                    item.Id = cn.ExecuteScalar<long>(@"UPDATE public.""GenericViews"" SET ""Value""=:Value WHERE ""Hash""=:Hash RETURNING ""Id"";", param, commandType: CommandType.Text);
                }
            }
            else
            {
                // With a known Id, only Value changes. The key columns and Hash keep their stored
                // values.
                cn.ExecuteScalar<long>(@"UPDATE public.""GenericViews"" SET ""Value""=:Value WHERE ""Id""=:Id", param, commandType: CommandType.Text);
            }
            return item;
        }

        public List<GenericView> GetByOwner(long userId, EntityTypes? entityType = null, ICollection<long>? entityIds = null, string? type = null)
        {
            var where = new List<string>();
            where.Add($@"""OwnerId""={userId}");
            if (entityType is not null)
            {
                where.Add($@"""EntityType""={(int)entityType}");
            }
            // An empty or null type matches only rows whose Type is NULL, not every type.
            if (!string.IsNullOrEmpty(type))
            {
                where.Add(@"""Type""=:Type");
            }
            else
            {
                where.Add(@"""Type"" IS NULL");
            }
            // With entity ids given, owner-wide rows (null EntityId) are returned alongside the
            // matching ones. Without ids, only the owner-wide rows are returned.
            if (entityIds.FastAny())
            {
                where.Add(@"(""EntityId"" IN (SELECT unnest(:EntityIds)) OR ""EntityId"" IS NULL)");
            }
            else
            {
                where.Add(@"""EntityId"" IS NULL");
            }

            var param = new { type, entityIds };
            var sql = Select + " " + SqlHelper.GetWhere(where, " AND ");
            using var cn = GetConnection();
            var res = cn.Query<GenericView>(sql, param, commandType: CommandType.Text).ToList();
            return res;
        }
    }
}
