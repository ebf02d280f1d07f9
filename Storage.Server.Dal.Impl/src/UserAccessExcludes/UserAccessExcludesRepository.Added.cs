using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.UserAccessExcludes
{
    public sealed partial class UserAccessExcludesRepository
    {
        /// <summary>
        /// Excludes the user from the given entities; returns the entity ids, or an empty list
        /// when there are no ids or no user.
        /// </summary>
        public List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user)
        {
            if (entityIds == null || user == null)
                return new List<long>(0);

            const string query = @"INSERT INTO [dbo].[UserAccessExcludes] ([UserId], [EntityType], [EntityId]) VALUES (@UserId, @EntityType, @EntityId)";

            using var connection = GetConnection();
            foreach (var entityId in entityIds)
            {
                connection.Execute(query, new
                {
                    UserId = user.Id,
                    EntityType = (int)entityTypes,
                    EntityId = entityId
                });
            }

            return entityIds;
        }

        /// <summary>
        /// Ids of the entities of the type, among the given ones when any, that the user is
        /// excluded from.
        /// </summary>
        public List<long> Get(long userId, EntityTypes type, List<long> entityIds)
        {
            var query = "SELECT [EntityId] FROM [dbo].[UserAccessExcludes] with(nolock) " + SqlHelper.GetWhere(GetCondition(entityIds), " AND ");

            using var connection = GetConnection();
            return connection.Query<long>(query, GetParameters(userId, type, entityIds)).ToList();
        }

        /// <summary>
        /// Deletes the exclusions with these row ids.
        /// </summary>
        public void RemoveByIds(List<long> ids)
        {
            if (ids == null || ids.Count == 0)
                return;

            using var connection = GetConnection();
            connection.Execute("DELETE FROM [dbo].[UserAccessExcludes] WHERE [Id] IN (SELECT [Id] FROM @ids)", new { ids = ids.ToLongIds(x => x) });
        }

        /// <summary>
        /// Deletes the user's exclusions from entities of the type, only from the given ones when
        /// any.
        /// </summary>
        public void Remove(long userId, EntityTypes type, List<long> entityIds)
        {
            var query = "DELETE FROM [dbo].[UserAccessExcludes] " + SqlHelper.GetWhere(GetCondition(entityIds), " AND ");

            using var connection = GetConnection();
            connection.Execute(query, GetParameters(userId, type, entityIds));
        }

        private static List<string> GetCondition(List<long> entityIds)
        {
            var condition = new List<string> { "[UserId] = @UserId", "[EntityType] = @EntityType" };
            if (entityIds.FastAny())
                condition.Add("[EntityId] IN (SELECT [Id] FROM @EntityIds)");

            return condition;
        }

        private static DynamicParameters GetParameters(long userId, EntityTypes type, List<long> entityIds)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@UserId", userId);
            parameters.Add("@EntityType", (int)type);
            if (entityIds.FastAny())
                parameters.Add("@EntityIds", entityIds.ToLongIds(x => x));

            return parameters;
        }
    }
}
