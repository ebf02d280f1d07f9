/*
 * Stores and reads users' positions in public.UserPositions. Each position links a user to a
 * position and to a parent user. Reads join Users to get the position owner's CustomerId, and join
 * the parent user's contact to get its FullName as ParentUserIdName. Save inserts or updates each
 * item depending on its Id. Delete and UpdateManager build their id lists into the SQL text as
 * invariant-culture numbers.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Storage.Server.Contracts.Helpers;

namespace Storage.Dal.Postgre.Impl.Users
{
    /// <summary>
    /// User position repository.
    /// </summary>
    public sealed class UserPositionsRepository : RepositoryBase, IUserPositionsRepository
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public UserPositionsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <inheritdoc />
        public ICollection<UserPositionItem> Save(ICollection<UserPositionItem> positions)
        {
            // A null collection is returned as null, and an empty one is returned unchanged
            // without opening a connection.
            if (positions is null) 
                return null;

            if (!positions.FastAny()) 
                return positions;

            // A single connection serves every item in the collection.
            using var connection = GetConnection();

            foreach (var position in positions)
            {
                // An Id of 0 marks a new position. The generated key is written back onto the
                // item, so the caller's objects carry their database ids afterwards.
                if (position.Id == 0)
                {
                    position.Id = connection.Query<long>(@"INSERT INTO public.""UserPositions""(""UserId"",""Position"",""ParentUserId"") VALUES(:UserId,:Position,:ParentUserId) RETURNING ""Id"" ", position).First();
                }
                else
                {
                    // Existing rows have all three columns overwritten, including UserId.
                    connection.Query(@"UPDATE public.""UserPositions"" SET ""UserId"" = :UserId,""Position"" = :Position ,""ParentUserId"" = :ParentUserId WHERE ""Id"" = :Id", position);
                }
            }

            return positions;
        }

        /// <inheritdoc />
        public IEnumerable<UserPositionItem> AllPositions()
        {
            using var connection = GetConnection();
            // The inner join drops positions whose user has no Users row. The left joins keep
            // positions with no parent or no contact, and ParentUserIdName is then null.
            return connection.Query<UserPositionItem>(@"SELECT up.""Id"", up.""UserId"",up.""Position"",up.""ParentUserId"", c.""FullName"" as ParentUserIdName, ou.""CustomerId"" FROM public.""UserPositions"" up  JOIN public.""Users"" ou  ON up.""UserId"" = ou.""Id"" LEFT JOIN public.""Users"" u  ON u.""Id"" = up.""ParentUserId"" LEFT JOIN public.""Contacts"" c ON u.""ContactId"" = c.""Id"" ");
        }

        /// <inheritdoc />
        public void Delete(ICollection<long> ids)
        {
            // An empty id list returns without opening a connection.
            if (!ids.FastAny())
            {
                return;
            }

            // The ids are formatted with the invariant culture, so the SQL holds plain numbers
            // whatever the thread's culture.
            var sql =
                $"DELETE FROM public.\"UserPositions\" WHERE \"Id\" IN ({ids.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})";

            using var connection = GetConnection();

            connection.Query(sql);
        }

        /// <inheritdoc />
        public IEnumerable<UserPositionItem> GetByUser(long userId)
        {
            using var connection = GetConnection();
            // Uses the same joins as AllPositions, limited to one user's positions.
            return connection.Query<UserPositionItem>(@"SELECT up.""Id"", up.""UserId"",up.""Position"",up.""ParentUserId"", c.""FullName"" as ParentUserIdName, ou.""CustomerId"" FROM public.""UserPositions"" up  JOIN public.""Users"" ou  ON up.""UserId"" = ou.""Id"" LEFT JOIN public.""Users"" u  ON u.""Id"" = up.""ParentUserId"" LEFT JOIN public.""Contacts"" c ON u.""ContactId"" = c.""Id"" WHERE up.""UserId"" = :userId", new { userId });
        }

        /// <inheritdoc />
        public IEnumerable<UserPositionItem> GetByUser(ICollection<long> userIds)
        {
            // An empty id list yields an empty list without querying.
            if (!userIds.FastAny())
                return new List<UserPositionItem>(0);

            // unnest expands the array parameter into rows so that IN can match every requested
            // user in one query.
            const string select =
                @"SELECT up.""Id"", up.""UserId"",up.""Position"",up.""ParentUserId"", c.""FullName"" as ParentUserIdName, ou.""CustomerId"" FROM public.""UserPositions"" up  JOIN public.""Users"" ou  ON up.""UserId"" = ou.""Id"" LEFT JOIN public.""Users"" u  ON u.""Id"" = up.""ParentUserId"" LEFT JOIN public.""Contacts"" c ON u.""ContactId"" = c.""Id"" WHERE up.""UserId"" IN  (SELECT unnest(:userIds))";

            using var connection = GetConnection();
            return connection.Query<UserPositionItem>(select, new { userIds });

        }

        /// <inheritdoc />
        public UserPositionItem Update(UserPositionItem position)
        {
            // Throws ArgumentNullException when position is null, before opening a connection.
            ArgumentNullException.ThrowIfNull(position);

            using var connection = GetConnection();

            // Only Position and ParentUserId change; unlike Save, the row's UserId stays as
            // stored.
            connection.Query(
                @"UPDATE public.""UserPositions"" SET ""Position"" = :position, ""ParentUserId"" = :parentUserId WHERE ""Id"" = :id",
                new { position.Position, position.ParentUserId, position.Id });

            return position;
        }

        /// <inheritdoc />
        public void UpdateManager(ICollection<long> userIds, long managerId)
        {
            // Moves every position of the listed users under one manager. The ids are inlined into
            // the SQL, and the manager id is passed as a parameter.
            var sql =
                $"UPDATE public.\"UserPositions\" SET \"ParentUserId\" = :managerId WHERE \"UserId\" IN ({userIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})";

            using var connection = GetConnection();

            connection.Query(sql, new
            {
                managerId
            });
        }
    }
}
