/*
 * Stores user interests keyed by a hash of their normalized name, and reads them back by id list,
 * by name or by name prefix. Save and Get(string) share GetHash, so names that differ only in case
 * or surrounding spaces map to the same row.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed class UserInterestsRepository : RepositoryBase, IUserInterestsRepository
    {
        public UserInterestsRepository() : base(ConstsRepositories.StorageServerConnection) { }

        public UserInterest Save(UserInterest item)
        {
            var name = item.Name;
            if (string.IsNullOrEmpty(item.Hash))
            {
                item.Hash = GetHash(name);
            }
            // The insert runs only when no row has this hash, and the following select returns the
            // Id either way, so saving an existing name yields the existing Id.
            string query = @"INSERT INTO [dbo].[UserInterests]
           ([Name]
           ,[Hash])
			 SELECT 
           @Name
           ,@Hash WHERE NOT EXISTS(SELECT TOP 1 1 fROM [dbo].[UserInterests] with(nolock) where [Hash]=@Hash); SELECT TOP 1 Id fROM [dbo].[UserInterests] with(nolock) where [Hash]=@Hash";

            using (IDbConnection db = GetConnection())
                item.Id = db.ExecuteScalar<long>(query, new { item.Hash, name }, commandType: CommandType.Text);
            return item;
        }

        /// <summary>
        /// Lowercases, trims spaces only (not tabs) and hashes, so " Chess" and "chess" give the
        /// same hash. A null name gives null.
        /// </summary>
        private static string GetHash(string itemName) => itemName?.ToLowerInvariant()?.Trim(' ')?.GetSha1Hash();

        public List<UserInterest> Get(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<UserInterest>();
            }
            // The ids are longs, so the joined IN list holds only digits and commas, e.g. [3, 7]
            // becomes in(3,7). An empty list returns early because in() is not valid SQL.
            var query = @"SELECT [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] with(nolock) where [Id] in(" + string.Join(",", ids) + ")";
            using (var db = GetConnection())
            {
                return db.Query<UserInterest>(query, commandType: CommandType.Text).ToList();
            }
        }

        public List<UserInterest> Get(string name)
        {
            var query = @"SELECT [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] where [Hash]=@hash";
            using (var db = GetConnection())
            {
                return db.Query<UserInterest>(query, new { hash = GetHash(name) }, commandType: CommandType.Text).ToList();
            }
        }

        public List<UserInterest> GetLike(string name)
        {
            // Matches a prefix of the raw name, not the hash, capped at 20 rows with no ordering.
            // An empty or null name drops the filter and returns any 20 interests.
            var hadName = " where [name]  like @name+'%'";
            if (string.IsNullOrEmpty(name))
            {
                hadName = string.Empty;
            }
            var query = @"SELECT TOP(20) [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] " + hadName;
            
            using (var db = GetConnection())
            {
                return db.Query<UserInterest>(query, new { name }, commandType: CommandType.Text).ToList();
            }
        }
    }
}
