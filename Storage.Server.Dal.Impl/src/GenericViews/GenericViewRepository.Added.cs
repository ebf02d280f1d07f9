using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Dal.Impl.GenericViews
{
    public sealed partial class GenericViewRepository
    {
        private const string Select = @"SELECT [Id],[Hash],[Type],[EntityId],[OwnerId],[Value] AS [Json],[EntityType] FROM [dbo].[GenericViews] with(nolock)";

        /// <summary>
        /// Id 0 inserts the view unless one with the same entity, type, owner and view type exists
        /// (the new Id is set on it); any other Id updates the stored value only.
        /// </summary>
        public GenericView Save(GenericView item)
        {
            ArgumentNullException.ThrowIfNull(item);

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
                item.Id = cn.ExecuteScalar<long>(@"INSERT INTO [dbo].[GenericViews] ([Hash],[Type],[EntityId],[OwnerId],[Value],[EntityType])
                                                    OUTPUT INSERTED.[Id]
                                                    SELECT @Hash,@Type,@EntityId,@OwnerId,@Value,@EntityType
                                                    WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[GenericViews] gv WHERE gv.[Hash]=@Hash)", param, commandType: CommandType.Text);
            }
            else
            {
                cn.Execute(@"UPDATE [dbo].[GenericViews] SET [Value]=@Value WHERE [Id]=@Id", param, commandType: CommandType.Text);
            }

            return item;
        }

        /// <summary>
        /// Views of the owner: of one entity type when given, of the given view type (or those
        /// without a type), and of the given entities or of no entity.
        /// </summary>
        public List<GenericView> GetByOwner(long userId, EntityTypes? entityType = null, ICollection<long>? entityIds = null, string? type = null)
        {
            var where = new List<string> { "[OwnerId]=@userId" };
            if (entityType is not null)
            {
                where.Add("[EntityType]=@entityType");
            }

            where.Add(!string.IsNullOrEmpty(type) ? "[Type]=@type" : "[Type] IS NULL");
            where.Add(entityIds.FastAny()
                ? "([EntityId] IN (SELECT [Id] FROM @entityIds) OR [EntityId] IS NULL)"
                : "[EntityId] IS NULL");

            var param = new
            {
                userId,
                entityType = (int?)entityType,
                type,
                entityIds = (entityIds ?? Array.Empty<long>()).ToLongIds(x => x)
            };
            var sql = Select + " " + SqlHelper.GetWhere(where, " AND ");
            using var cn = GetConnection();
            return cn.Query<GenericView>(sql, param, commandType: CommandType.Text).ToList();
        }
    }
}
