/*
 * Keeps pending confirmation requests in the ConfirmRequests table. Each row belongs to a NameKey
 * category and is found either by HashKey or by UserId. Most reads skip rows whose Expired is in
 * the past and keep rows where it is null. GetByKey by customer skips that filter, and GetByKey by
 * hash skips it when withExpired is true. The GetAndDelete overloads read and then delete on one
 * connection without a transaction, and every method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed partial class ConfirmRequestsRepository : RepositoryBase, Contracts.Chat.Repositories.IConfirmRequestsRepository
    {
        public ConfirmRequestsRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Created is always stamped here with the current UTC time rather than taken from the
        /// value. Expired is stored as given, and a null Expired keeps the row visible to every
        /// expiry-filtered read.
        /// </summary>
        public void Add(ConfirmRequestsAdd value)
        {
            ArgumentNullException.ThrowIfNull(value);

            using var connection = GetConnection();
            connection.Execute(@"
                      INSERT INTO [dbo].[ConfirmRequests] ([Created], [UserId], [NameKey], [HashKey], [Value],  [Expired],[CustomerId]) 
                      VALUES (@Created, @UserId, @NameKey, @HashKey, @Value, @Expired, @CustomerId) ",
                new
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

        /// <summary>
        /// Removes every row of this category for the user, whatever its HashKey or expiry.
        /// </summary>
        public void Clear(ConfirmRequestClear value)
        {
            ArgumentNullException.ThrowIfNull(value);

            using var connection = GetConnection();
            connection.Execute(@"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey 
                          AND [UserId] = @UserId
                        ",
                new
                {
                    value.NameKey,
                    value.UserId,
                });
        }

        /// <summary>
        /// Deletes all rows with this category and hash key, including expired ones.
        /// </summary>
        public void Clear(string nameKey, string hashKey)
        {
            using var connection = GetConnection();
            connection.Execute(@"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey 
                          AND [HashKey] = @HashKey
                        ",
                new
                {
                    NameKey = nameKey,
                    HashKey = hashKey
                });
        }


        /// <summary>
        /// A null id returns an empty list without touching the database; otherwise the single id
        /// goes through the batch lookup.
        /// </summary>
        public IEnumerable<NotApproved> GetByUserId(Int64? userId)
        {
            if (!userId.HasValue)
            {
                return new List<NotApproved>();
            }

            return GetByUserIds(new[] { userId.Value });
        }


        /// <summary>
        /// Null and empty collections both return an empty list before any table-valued parameter
        /// is built or any query runs.
        /// </summary>
        public IEnumerable<NotApproved> GetByUserIds(ICollection<long> userIds)
        {
            if (userIds == null)
            {
                return new List<NotApproved>();
            }

            if (!userIds.Any())
            {
                return new List<NotApproved>();
            }

            // The ids go to SQL Server as one table-valued parameter of type BigintIdsTable, one
            // row per id, and the query reads them from its Id column.
            var bigIntIdsIntTable = userIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

            using var connection = GetConnection();
            // DISTINCT folds rows with the same user, category and value into one, and the
            // category comes back under the name Type. Rows whose NameKey equals either of the two
            // literal strings passed below are left out, so those strings must match the stored
            // keys exactly.
            return connection.Query<NotApproved>(@"SELECT DISTINCT [UserId], t.[NameKey] Type, t.[Value]
							FROM [dbo].[ConfirmRequests] t WITH(NOLOCK)
							WHERE [UserId] IN (SELECT [Id] FROM @IdsTable)
							  AND [NameKey] NOT IN(@ResetPasword, @UndoChangeEmail)
							  AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )",
                new
                {
                    IdsTable = bigIntIdsIntTable,
                    ResetPasword = "ResetPasword",
                    UndoChangeEmail = "UndoChangeEmail",
                });
        }

        /// <summary>
        /// TOP 1 has no ORDER BY, so when several rows share the category and hash key, the query
        /// does not fix which one comes back.
        /// </summary>
        public ConfirmRequestEntity GetByKey(string nameKey, string hashKey, bool withExpired = false)
        {
            using var connection = GetConnection();

            var completedQuery = @"SELECT top 1 [UserId],[Value],[Expired],[CustomerId],[HashKey] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [HashKey] = @HashKey ";

            if (!withExpired)
            {
                // This clause is appended straight onto the base query and relies on the trailing
                // space left after @HashKey.
                completedQuery += "AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";
            }

            return connection.Query<ConfirmRequestEntity>(completedQuery,
                    new
                    {
                        NameKey = nameKey,
                        HashKey = hashKey,
                    })
                 .FirstOrDefault();
        }

        /// <summary>
        /// The newest live row by Created wins. HashKey is aliased as Value, so callers get the
        /// hash key in the Value property and Expired and CustomerId stay unset.
        /// </summary>
        public ConfirmRequestEntity GetByKey(string nameKey, Int64 userId)
        {
            using var connection = GetConnection();
            return connection.Query<ConfirmRequestEntity>(@"SELECT top 1 [UserId],[HashKey] as Value FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [UserId] = @UserId 
                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE())
						ORDER BY Created DESC",
                    new { NameKey = nameKey, UserId = userId })
                 .FirstOrDefault();
        }

        /// <summary>
        /// No expiry filter is applied here. The results are buffered and copied into a list, so
        /// every row is read before the connection is disposed.
        /// </summary>
        public IEnumerable<ConfirmRequestEntity> GetByKey(string nameKey, int customerId)
        {
            using var connection = GetConnection();
            return connection.Query<ConfirmRequestEntity>(
                    "SELECT [UserId], [NameKey], [HashKey], [Value],  [Expired], [CustomerId] FROM [dbo].[ConfirmRequests] with(nolock) WHERE [NameKey] =  @nameKey AND [CustomerId] = @customerId",
                    new { nameKey, customerId },
                    buffered: true)
                .ToList();
        }

        /// <summary>
        /// Dapper buffers Query results by default, so the rows are already read when the using
        /// declaration disposes the connection on return.
        /// </summary>
        public IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey)
        {
            using var connection = GetConnection();

            return connection.Query<ConfirmRequestEntity>(@"SELECT [UserId],[Value] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [HashKey] = @HashKey 
						AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )",
                     new { NameKey = nameKey, HashKey = hashKey });
        }

        /// <summary>
        /// The delete runs only when the row found has a non-null Value. It then removes every row
        /// with this category and hash key, expired ones included. A live row with a null Value is
        /// returned but left in place. The result carries only UserId and Value, or is null when
        /// nothing live matched.
        /// </summary>
        public ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey)
        {
            using var connection = GetConnection();

            var item = connection.Query<ConfirmRequestEntity>(@"SELECT top 1 [UserId],[Value] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [HashKey] = @HashKey 
                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )",
                                    new { NameKey = nameKey, HashKey = hashKey })
                                .FirstOrDefault();

            if (item?.Value != null)
            {
                connection.Execute(@"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey
                          AND [HashKey] = @HashKey
                        ",
                   new { NameKey = nameKey, HashKey = hashKey });
            }

            return item == null
                ? null
                : new ConfirmRequestEntity
                    {
                        UserId = item.UserId,
                        Value = item.Value
                    };
        }

        public ConfirmRequestEntity GetAndDelete(string nameKey, long userId)
        {
            using var connection = GetConnection();

            // This query also reads Expired, so the returned copy carries the expiry, unlike the
            // hash-key overload.
            var item = connection.Query<ConfirmRequestEntity>(@"SELECT top 1 [UserId],[Value],[Expired] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [UserId] = @UserId 
                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )",
                                    new { NameKey = nameKey, UserId = userId }).FirstOrDefault();

            if (item?.Value != null)
            {
                // As with the hash-key overload, this removes every row of the category for the
                // user, not only the row that was read.
                connection.Execute(@"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey
                          AND [UserId] = @UserId",
                   new { NameKey = nameKey, UserId = userId });
            }

            return item == null
                ? null
                : new ConfirmRequestEntity
                    {
                        UserId = item.UserId,
                        Value = item.Value,
                        Expired = item.Expired
                    };
        }

        /// <summary>
        /// Rows are matched on HashKey alone, so every row with that hash key gets the new Value
        /// and Expired, whatever its NameKey or user. The statement runs through Query, and its
        /// result is discarded.
        /// </summary>
        public void Update(ConfirmRequestEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            const string query = "UPDATE [dbo].[ConfirmRequests] SET [Value] = @Value, [Expired] = @Expired WHERE [HashKey] = @HashKey";
            using var sql = GetConnection();
            sql.Query(query, new { entity.Value, entity.Expired, entity.HashKey });
        }
    }
}
