/*
 * Stores, looks up and deletes shared-link rows in the SharedLinks table through Dapper, and
 * removes links that have expired as it reads them. Each link has a numeric Id, a Uid, and a SHA-1
 * Hash built from its entity id, lifetime, entity type, password, expiration date and access type.
 * Save uses that hash to reuse a matching row instead of inserting a second one. The reads by
 * hash, uid, id or id list pass rows through CheckLink, which deletes an expired row by its uid as
 * a side effect. Creating the repository runs Fix, which rehashes or deletes rows whose Uid equals
 * their Hash, using GetLinkByHash, Save and DeleteLink.
 */
namespace Storage.Server.Dal.Impl.Files
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Dapper;
    using Storage.Server.Common;
    using Storage.Server.Contracts;
    using Storage.Server.Contracts.Entities;
    using Storage.Server.Contracts.Helpers;
    using Storage.Server.Contracts.Models;
    using Storage.Server.Dal.Files;

    public sealed class LinkItemRepository : RepositoryBase, ILinkItemRepository
    {
        /// <summary>
        /// Every construction runs Fix, so each new instance queries the table and may update or
        /// delete rows before any caller uses it.
        /// </summary>
        public LinkItemRepository() : base(ConstsRepositories.StorageServerConnection)
        {
            Fix();
        }

        /// <summary>
        /// Removes every row carrying this hash, not just the first; the hash is sent as a
        /// parameter.
        /// </summary>
        public void DeleteByHash(string hash)
        {
            using IDbConnection connection = GetConnection();
            var s = new List<string>();
            s.Add("[Hash] = @hash");

            connection.Execute(
                $@"DELETE FROM [dbo].[SharedLinks] {SqlHelper.GetWhere(s, " AND ")}",
                new {hash},
                commandType: CommandType.Text);
        }

        /// <summary>
        /// Saves a link and returns the stored row, reusing any live row with the same content
        /// hash. The Uid is chosen first, then one of three paths runs: update by Id, return the
        /// existing link, or the combined update-or-insert batch.
        /// </summary>
        public LinkItem Save(LinkItem item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            var updateByIdSql =
                @"UPDATE [dbo].[SharedLinks] SET [AccessType]=@AccessType,[ExpirationDate]=@ExpirationDate,[Password]=@Password,[Hash]=@hash WHERE [Id] = @id";
            var updateByHashSql = @"UPDATE [dbo].[SharedLinks] SET [AccessType]=@AccessType,[ExpirationDate]=@ExpirationDate,[Password]=@Password,[Uid]=@Uid WHERE [Hash] = @hash";
            // The batch updates rows by hash; if none changed it inserts, unless a row with that
            // hash now exists. It then selects the Id of the first row with that hash, so it
            // returns an Id on both the update and the insert path.
            string sql = updateByHashSql + @"
            
            
            IF @@ROWCOUNT = 0 BEGIN
                INSERT INTO [dbo].[SharedLinks]
				   ([Uid],[Hash]
				   ,[EntityId],[LifeTime],[UserId],[AccessType],[EntityType],[ExpirationDate],[Password])
			    SELECT 
				   @Uid,@Hash
				   ,@EntityId,@LifeTime,@UserId,@AccessType,@EntityType ,@ExpirationDate,@Password
                WHERE Not Exists (SELECT TOP 1 1 FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[Hash]=@hash)
            END 
            SELECT TOP 1 Id FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[Hash]=@hash
            ";
            var hash = GetHash(item);
            // GetLinkByHash deletes an expired match and returns null, so an expired duplicate
            // leads to a fresh insert rather than reuse.
            var link = GetLinkByHash(hash);
            LinkItem insertedItem;
            using (IDbConnection connection = GetConnection())
            {
                string uid = item.GetKey();
                // A caller-supplied Uid is replaced by the existing link's Uid when one matches,
                // so one content hash keeps one Uid. An empty Uid gets the value of item.GetKey().
                if (!string.IsNullOrEmpty(item.Uid))
                {
                    if (link != null)
                    {
                        item.Uid = link.Uid;
                    }

                    uid = item.Uid;
                }
                else
                {
                    item.Uid = uid;
                }

                var password = item.Password;
                var p = new
                {
                    Id = item.Id,
                    Uid = uid,
                    Hash = hash,
                    item.EntityId,
                    LifeTime = (int) item.LifeTime,
                    AccessType = (int) item.AccessType,
                    EntityType = (int) item.EntityType,
                    item.UserId,
                    item.ExpirationDate,
                    password
                };
                // With a known Id the row is rewritten with the new hash, and the batch below
                // still runs. That batch then finds the row by its new hash and returns its Id.
                if (item.Id > 0)
                {
                    connection.Query<long>(updateByIdSql, p, commandType: CommandType.Text);
                }
                else
                {
                    if (link != null)
                    {
                        // An existing link is returned as-is, with only Version copied from the
                        // caller. The database is written only when the access type or Uid
                        // differs, and the batch is skipped.
                        link.Version = item.Version;
                        if (link.AccessType != item.AccessType || link.Uid != uid)
                        {
                            connection.Query<long>(updateByHashSql, p, commandType: CommandType.Text);
                            link.AccessType = item.AccessType;
                        }

                        return link;
                    }

                    item.Uid = uid;
                }

                item.Id = connection.ExecuteScalar<long>(sql, p, commandType: CommandType.Text);

                // Permanent and NearDelete items are returned as passed in. Other lifetimes are
                // read back by Id so database-filled columns such as Timestamp come back; that
                // read runs CheckLink, which can delete the row it returns.
                switch (item.LifeTime)
                {
                    case LinkLifeTimeType.Permanent:
                    case LinkLifeTimeType.NearDelete:
                        insertedItem = item;
                        break;
                    default:
                        insertedItem = GetLink(item.Id);
                        break;
                }
            }

            return insertedItem;
        }

        private static string GetHash(LinkItem item)
        {
            // For example, entity 42 with lifetime Week, no password and no expiration hashes the
            // text "42_Week_<EntityType>___<AccessType>". Enum members appear by name, and
            // ExpirationDate is formatted with the current culture, so the same date can hash
            // differently under another culture.
            return StringHelper.GetSha1Hash($"{item.EntityId}_{item.LifeTime}_{item.EntityType}_{item.Password}_{item.ExpirationDate}_{item.AccessType}");
        }

        /// <summary>
        /// Returns true when the link has expired, and in that case deletes every row with its Uid.
        /// Expiry holds if ExpirationDate has passed, or if the lifetime rule below says so. All
        /// times are compared with DateTime.UtcNow.
        /// </summary>
        private bool CheckLink(LinkItem item)
        {
            var uid = item.Uid;
            var expired = false;
            if (item.ExpirationDate.HasValue)
            {
                if (item.ExpirationDate.Value < DateTime.UtcNow)
                {
                    expired = true;
                }
            }

            switch (item.LifeTime)
            {
                // Permanent never expires by lifetime, though a past ExpirationDate still expires
                // it. NearDelete always counts as expired.
                case LinkLifeTimeType.Permanent:
                    break;
                case LinkLifeTimeType.NearDelete:
                    expired = true;
                    break;
                case LinkLifeTimeType.Week:
                    // For example, a Week link whose Timestamp is eight days before now is
                    // expired, and one from six days before is not.
                    if (item.Timestamp.AddDays(7) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.Day:
                    if (item.Timestamp.AddDays(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.Year:
                    if (item.Timestamp.AddYears(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.Month:
                    if (item.Timestamp.AddMonths(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.OneHour:
                    if (item.Timestamp.AddHours(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.FiveMinutes:
                    if (item.Timestamp.AddMinutes(5) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
            }

            if (expired)
            {
                // Deletes by uid, so other rows sharing that Uid are removed too, not only this
                // one.
                DeleteLink(uid);
            }

            return expired;
        }


        /// <summary>
        /// Deletes links for several entities of one type; the lifeTime argument does not change
        /// the query.
        /// </summary>
        public void DeleteLink(long[] ids, EntityTypes type, LinkLifeTimeType? lifeTime = null)
        {
            // When FastAny reports no ids the method returns, which also avoids building an empty
            // IN list.
            if (!ids.FastAny()) return;
            using IDbConnection connection = GetConnection();
            var s = new List<string>();
            // The ids are long values joined into the SQL text, for example {3,7} gives
            // "[EntityId] IN (3,7)".
            s.Add("[EntityId] IN (" + string.Join(",", ids) + ")");
            s.Add($"[EntityType]=@type");
            connection.Execute(
                $@"DELETE FROM [dbo].[SharedLinks] {SqlHelper.GetWhere(s, " AND ")}",
                new {type = (int) type},
                commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes a single row by Id; the numeric id is written straight into the SQL text.
        /// </summary>
        public void Delete(long id)
        {
            using IDbConnection connection = GetConnection();

            var s = new List<string>();
            s.Add($"[Id]={id}");
            connection.Execute($@"DELETE FROM [dbo].[SharedLinks] {SqlHelper.GetWhere(s, " AND ")}",
                commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes all rows with this uid, restricted to the given user's rows when a user is
        /// passed.
        /// </summary>
        public void DeleteLink(string uid, User user = null)
        {
            using IDbConnection connection = GetConnection();
            var s = new List<string>();
            s.Add($"[uid] = @uid");
            if (user != null)
            {
                s.Add($"[UserId] = @userId");
            }
            // When user is null, userId is sent as null but the condition list does not reference
            // it.
            connection.Execute(
                $@"DELETE FROM [dbo].[SharedLinks] {SqlHelper.GetWhere(s, " AND ")}",
                new {uid, userId = user?.Id},
                commandType: CommandType.Text);
        }


        /// <summary>
        /// Returns the distinct ids from entityIds that appear in user access rights, role access
        /// rights, or in shared links whose LifeTime is 10 or 11, for this entity type. UNION
        /// removes duplicates across the three sources.
        /// </summary>
        public List<long> GetSharedEntities(List<long> entityIds,
            EntityTypes entityType)
        {
            string sql =
                @"SELECT Distinct ua.[EntityId] FROM [dbo].[UserAccessRights] ua with(nolock) 
                    WHERE  ua.[EntityType]=@type and ua.[EntityId] IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct ra.[EntityId] FROM [dbo].[RoleAccessRights] ra with(nolock) 
                    WHERE  ra.[EntityType]=@type and ra.[EntityId]  IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct sl.[EntityId] FROM [dbo].[SharedLinks] sl with(nolock) 
                    WHERE  sl.[EntityType]=@type and sl.[EntityId]  IN (SELECT id FROM @Ids) AND sl.[LifeTime] IN(10,11)";

            using IDbConnection connection = GetConnection();
            return connection.Query<long>(sql,
                    new
                    {
                        Ids = entityIds.ToDataTable("Id").AsTableValuedParameter("BigintIdsTable"),
                        type = entityType
                    },
                    commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Same as the overload above, except that only the user-access-rights branch is limited to
        /// userId; role rights and shared links still match for any user.
        /// </summary>
        public List<long> GetSharedEntities(List<long> entityIds,
            EntityTypes entityType, long userId)
        {
            string sql =
                @"SELECT Distinct ua.[EntityId] FROM [dbo].[UserAccessRights] ua with(nolock) 
                    WHERE ua.[UserId]=@userId AND ua.[EntityType]=@type and ua.[EntityId] IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct ra.[EntityId] FROM [dbo].[RoleAccessRights] ra with(nolock) 
                    WHERE  ra.[EntityType]=@type and ra.[EntityId]  IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct sl.[EntityId] FROM [dbo].[SharedLinks] sl with(nolock) 
                    WHERE  sl.[EntityType]=@type and sl.[EntityId]  IN (SELECT id FROM @Ids) AND sl.[LifeTime] IN(10,11)";

            using IDbConnection connection = GetConnection();
            return connection.Query<long>(sql,
                    new
                    {
                        Ids = entityIds.ToDataTable("Id").AsTableValuedParameter("BigintIdsTable"),
                        type = entityType, userId
                    },
                    commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Returns the link with this hash, or null when there is none or it has expired. Only the
        /// first row found is checked.
        /// </summary>
        public LinkItem GetLinkByHash(string hash)
        {
            var sql = $@"{_select}
                        WHERE [Hash]=@hash;";

            using IDbConnection connection = GetConnection();
            var item = connection.Query<LinkItem>(sql,
                    new
                    {
                        hash
                    },
                    commandType: CommandType.Text)
                .FirstOrDefault();
            if (item == null)
            {
                return null;
            }

            // An expired link is deleted by CheckLink and reported as absent.
            if (CheckLink(item))
            {
                return null;
            }

            return item;
        }

        /// <summary>
        /// Finds a link by uid, optionally requiring an access type. The comparison operator comes
        /// from GetRightsCondition, and the numeric access type is inlined into the SQL.
        /// </summary>
        public LinkItem GetLink(string uid, AccessType? accessType = null)
        {
            var s = new List<string>();
            s.Add("[Uid]=@uid");
            if (accessType != null)
            {
                s.Add($"[AccessType]{accessType.Value.GetRightsCondition()}{(int) accessType}");
            }

            var sql = $"{_select} {SqlHelper.GetWhere(s, " AND ")};";
            using IDbConnection connection = GetConnection();
            var item = connection.Query<LinkItem>(sql,
                    new
                    {
                        uid
                    },
                    commandType: CommandType.Text)
                .FirstOrDefault();
            if (item == null)
            {
                return null;
            }

            // Unlike GetLinkByHash, the row is returned even when CheckLink found it expired and
            // deleted it.
            CheckLink(item);
            return item;
        }

        /// <summary>
        /// Finds a link by Id; as with the uid lookup, an expired row is deleted but still
        /// returned.
        /// </summary>
        public LinkItem GetLink(long id)
        {
            var sql = $"{_select} WHERE [id]=@id;";
            using IDbConnection connection = GetConnection();
            var item = connection.Query<LinkItem>(sql,
                    new
                    {
                        id
                    },
                    commandType: CommandType.Text)
                .FirstOrDefault();
            if (item == null)
            {
                return null;
            }

            CheckLink(item);
            return item;
        }

        /// <summary>
        /// Lists one user's links, optionally of one entity type. No expiry check runs here, so
        /// expired rows are included and left in place.
        /// </summary>
        public List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null)
        {
            var s = new List<string>();
            s.Add($"[UserId]=@UserId");
            if (entityType != null)
            {
                s.Add($"[EntityType]=@entityType");
            }

            var sql =
                $" {_select} {SqlHelper.GetWhere(s, " AND ")};";
            using IDbConnection connection = GetConnection();
            return connection.Query<LinkItem>(sql,
                    new
                    {
                        userId,
                        entityType = entityType == null ? (int?) null : (int) entityType
                    },
                    commandType: CommandType.Text)
                .ToList();
        }


        /// <summary>
        /// Processes rows whose Uid equals their Hash. For each live one it computes the current
        /// content hash. If another live row already has that hash, this row is deleted by its Uid;
        /// otherwise it takes the new hash and is saved through the update-by-Id path.
        /// </summary>
        private void Fix()
        {
            var s = new List<string>();
            s.Add($"[Uid]=[Hash]");
            var sql =
                $" {_select} {SqlHelper.GetWhere(s, " AND ")} ;";
            using IDbConnection connection = GetConnection();

            foreach (var linkItem in connection.Query<LinkItem>(sql,
                    commandType: CommandType.Text).ToList())
            {
                // CheckLink runs first, so expired rows among these are deleted and skipped.
                if (!CheckLink(linkItem) && linkItem.Hash == linkItem.Uid)
                {
                    var hash = GetHash(linkItem);
                    var l = GetLinkByHash(hash);
                    if (l != null)
                    {
                        // The Hash equals the Uid here, so this deletes the row by its Uid.
                        DeleteLink(linkItem.Hash);
                    }
                    else
                    {                        
                        linkItem.Hash = hash;
                        Save(linkItem);
                    }
                }
            }
        }

        /// <summary>
        /// Lists links for several entities of one type, optionally for one user and given
        /// lifetimes. Expired rows are deleted and left out of the result.
        /// </summary>
        public List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId,
            List<LinkLifeTimeType> lifeTimes)
        {
            List<string> s = new List<string>();
            if (userId != null)
            {
                s.Add($"[UserId]=@UserId");
            }

            s.Add($"[EntityType]=@entityType");
            // Dapper expands the ids list into one parameter per element inside this IN clause.
            s.Add($"[EntityId] IN (@ids)");
            if (lifeTimes.FastAny())
            {
                // Lifetimes are inlined as their integer values; with none given, any lifetime
                // matches.
                s.Add("[LifeTime] IN (" + (string.Join(",", lifeTimes.Select(x => (int) x))) + ")");
            }

            var sql =
                $" {_select} {SqlHelper.GetWhere(s, " AND ")} ;";

            var p = new {userId, entityType = (int) entityType, ids};
            using IDbConnection connection = GetConnection();
            var allItems = connection.Query<LinkItem>(sql,
                    p,
                    commandType: CommandType.Text)
                .ToList();
            var items = new List<LinkItem>();
            foreach (var linkItem in allItems)
            {
                if (!CheckLink(linkItem))
                {
                    items.Add(linkItem);
                }
            }

            return items;
        }


        public void UpdateLastAccessDate(long id)
        {
        }
        
        /// <summary>
        /// A shared SELECT of every mapped column, to which callers append WHERE text. It is
        /// static, so it is set before the constructor's Fix call uses it.
        /// </summary>
        private static string _select =
            @"SELECT [Id],[Hash],[Uid],[EntityId],[LifeTime],[Timestamp],[UserId],[AccessType],[EntityType],[Password],[ExpirationDate] FROM [dbo].[SharedLinks] doc WITH(nolock)";
    }
}
