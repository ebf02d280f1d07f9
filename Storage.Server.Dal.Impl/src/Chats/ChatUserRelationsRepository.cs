/*
 * Stores and reads owner-to-contact chat relations in the ChatUserRelations table through Dapper,
 * and each method opens and disposes its own connection. Save turns the input into distinct
 * ChatUserRelationData rows and sends them as one table-valued parameter: new owner/contact pairs
 * are inserted and existing pairs are updated. Most reads use the shared _select, which joins
 * Contacts, keeps only enabled rows and, except in GetByContact, orders by the first character of
 * Name. The UpdateState overloads, Hold, Update and SetUserId each change a few columns in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed class ChatUserRelationsRepository: RepositoryBase, 
        IChatUserRelationsRepository
    {
        /// <summary>
        /// Shared column list for every read; the join to Contacts adds Jid and Type to each
        /// relation. The nolock hints let reads skip shared locks, so they may return rows that are
        /// not yet committed. Callers append a WHERE clause to it.
        /// </summary>
        const String _select = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],
					cur.[Enable],cur.[State],cur.[UserId],cur.[Json],cur.[Timestamp],cur.[HoldTo], 
					c.[Jid], c.[Type]-- ,c.[Position], c.[Company]
				FROM [dbo].[ChatUserRelations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId] ";
        public ChatUserRelationsRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Upserts the batch keyed by (OwnerId, ContactId). Distinct uses
        /// ChatUserRelationData.Equals, so when the input repeats a pair, only the first occurrence
        /// is sent. Without it, both copies would be inserted, because the NOT EXISTS check looks
        /// only at the table and not at the rest of the batch.
        /// </summary>
        public void Save(List<ChatUserRelation> items)
        {
            // The insert writes the new Ids into @tableOut so that the update can skip those rows
            // and not rewrite them. Pairs that already exist get Name, Enable, State, UserId and
            // HoldTo overwritten, while a null Json keeps the stored value.
            const string sql = @"
		Declare @tableOut table(Id bigint);

		INSERT INTO[dbo].[ChatUserRelations]
		([OwnerId],[Name],[ContactId],[Enable]
			   ,[State]
			   ,[UserId],[Json], [HoldTo])
			   OUTPUT inserted.[Id]
			   INTO @tableOut
			   SELECT t.[OwnerId],t.[Name],t.[ContactId],t.[Enable]
					,t.[State],t.[UserId]
					,t.[Json],t.[HoldTo]
				FROM @table t
				where not exists
					(SELECT Top 1 1 FROM[dbo].[ChatUserRelations] cur with(nolock)
			  where t.[OwnerId] = cur.[OwnerId] AND t.[ContactId]= cur.[ContactId])

			UPDATE[dbo].[ChatUserRelations] SET[Name]=t.[Name]
                       ,[Enable]=t.[Enable]
					   ,[State]=t.[State]
					   ,[UserId]=t.[UserId]
                       ,[Json] = ISNULL(t.[Json], cur.[Json])
					   ,[HoldTo]=t.[HoldTo]
FROM[dbo].[ChatUserRelations]
		cur with(nolock)
			JOIN @table t ON t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId]
			where cur.Id not IN(SELECT Id FROM @tableOut)";
            using IDbConnection db = GetConnection();
            // Type is never set here, so it goes out as 0. The relation's State enum is stored as
            // its int value.
            db.Execute(sql, new { table = items
                .Select(x=>new ChatUserRelationData
                    {
                        Id = x.Id,
                        Name = x.Name,
                        UserId = x.UserId,
                        Json = x.Json,
                        Enable =  x.Enable,
                        OwnerId = x.OwnerId,
                        ContactId = x.ContactId,
                        State = (int)x.State,
                        HoldTo = x.HoldTo
                    }).Distinct().ToList().ToDataTable()
                .AsTableValuedParameter("[dbo].[ChatUserRelationType]") });
        }

        /// <summary>
        /// Fills UserId only on relations of this contact that have none yet, and leaves existing
        /// links alone. The user's ContactId must have a value, or .Value throws
        /// InvalidOperationException.
        /// </summary>
        public void SetUserId(User user)
        {
            using IDbConnection db = GetConnection();
            const string sql =
                @"UPDATE [dbo].[ChatUserRelations] SET [UserId]=@UserId
							  WHERE [ContactId] = @ContactId AND [UserId] IS NULL";
            db.Execute(sql, new { ContactId = user.ContactId.Value, UserId = user.Id});
        }

        public List<ChatUserRelation> GetPosState(long ownerId)
        {
            return GetPosState(new List<long> {ownerId});
        }

        /// <summary>
        /// Returns null, not an empty list, when FastAny finds no ids. Only enabled rows with State
        /// above -1 are returned.
        /// </summary>
        public List<ChatUserRelation> GetPosState(List<long> ownerIds)
        {
            if (!ownerIds.FastAny())
                return null;
            var dataTable = ownerIds.Select(x=>new { Id = x }).ToDataTable();

            // The ORDER BY looks only at the first character of Name. Codes inside the 'А'..'я'
            // range sort by their own value, and other codes get 1000 added so they come after.
            // For example, 'B' has code 66 and gets 1066, which is above any single-byte code.
            // Names with the same first character come back in no set order.
            const string sql = _select +
				@"
				where cur.[Enable] = 1 AND cur.[OwnerId] IN (SELECT [Id] FROM @IdsTable) AND cur.[State]>-1 order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";
            using IDbConnection db = GetConnection();
            return db.Query<ChatUserRelation>(sql, new { IdsTable = dataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]") }).ToList();
        }

        /// <summary>
        /// All enabled relations of one owner, in any State.
        /// </summary>
        public List<ChatUserRelation> Get(long ownerId)
        {
            const string sql = _select + 
				@"
				where cur.[Enable] = 1 AND cur.[OwnerId]=@ownerId  
					order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@ownerId", ownerId);
            return db.Query<ChatUserRelation>(sql, parameters).ToList();
        }

        /// <summary>
        /// Runs the list form with no state filter and returns null when no relation matches.
        /// </summary>
        public ChatUserRelation Get(long ownerId, long contactId)
        {
            return Get(new List<long>{ownerId}, new List<long>{contactId}, null).FirstOrDefault();
        }

        /// <summary>
        /// The state filter is added only when states has items. With null or empty states, rows of
        /// every State match. Only the fixed fragment stateCondition is joined into the SQL, and
        /// all values travel as parameters. Contact ids are cast to int before they go into the
        /// bigint table.
        /// </summary>
        public List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds, List<ChatUserRelationState> states)
        {
            var ownerDataTable = ownerIds.Select(x => new { Id = x }).ToDataTable();
            var stateCondition = states.FastAny() ? " AND cur.[State] IN (SELECT [Id] FROM @TableStates) " : "";
            var stateParameter = states != null ? 
                                    states.Select(x => new { Id = (int)x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]") : null;
            var contactParameter = contactIds != null ? 
                                    contactIds.Select(x => new { Id = (int)x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]") : null;
            var sql = _select + 
				@"
				where cur.[Enable] = 1 
				  AND cur.[OwnerId] IN (SELECT [Id] FROM @IdsTable) 
				  " + stateCondition + @"
				  AND cur.[ContactId] IN (SELECT [Id] FROM @IdContacts) order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";
            using IDbConnection db = GetConnection();
            return db.Query<ChatUserRelation>
                (sql, new {IdsTable = ownerDataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"), 
                            TableStates = stateParameter, 
                            IdContacts = contactParameter
                         }).ToList();
        }

        /// <summary>
        /// Sets State on the single owner/contact pair, whatever its Enable value is.
        /// </summary>
        public void UpdateState(long ownerId, long contactId, ChatUserRelationState state)
        {
            const string sql = @"UPDATE [dbo].[ChatUserRelations] 
					SET [State] = @state
				WHERE OwnerId=@ownerId AND ContactId=@contactId	";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@ownerId", ownerId);
            parameters.Add("@contactId", contactId);
            parameters.Add("@state", (int)state);
            db.Execute(sql, parameters);

        }

        /// <summary>
        /// Sets the same State on one owner's relations to each listed contact. An empty list
        /// matches no rows.
        /// </summary>
        public void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state)
        {
            var dataTable = contactIds.Select(x => new { Id = x }).ToDataTable();
            const string sql = @"UPDATE [dbo].[ChatUserRelations] 
					SET [State] = @state
				WHERE [OwnerId] = @ownerId 
                  AND [ContactId] IN ( SELECT [Id] FROM @IdsTable) ";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@ownerId", ownerId);
            parameters.Add("@IdsTable", dataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"));
            parameters.Add("@state", (int)state);
            db.Execute(sql, parameters);

        }
        /// <summary>
        /// The mirror of the overload above: one contact, seen from each listed owner.
        /// </summary>
        public void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state)
        {
            var dataTable = ownerId.Select(x => new { Id = x }).ToDataTable();
            const string sql = @"UPDATE [dbo].[ChatUserRelations] 
					SET [State] = @state
				WHERE [OwnerId] IN ( SELECT [Id] FROM @IdsTable) 
                  AND [ContactId]  = @ContactId ";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@ContactId", contactId);
            parameters.Add("@IdsTable", dataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"));
            parameters.Add("@state", (int)state);
            db.Execute(sql, parameters);

        }
        /// <summary>
        /// Stores the HoldTo time for the pair. Passing null clears it.
        /// </summary>
        public void Hold(long ownerId, long contactId, DateTime? holdTo)
        {
            const string sql = @"UPDATE [dbo].[ChatUserRelations] 
					SET [HoldTo]=@holdTo
				WHERE OwnerId=@ownerId AND ContactId=@contactId";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@ownerId", ownerId);
            parameters.Add("@contactId", contactId);
            parameters.Add("@holdTo", holdTo);
            db.Execute(sql, parameters);

        }
        /// <summary>
        /// Matches by Id alone and overwrites only State, Name, Enable and HoldTo. OwnerId,
        /// ContactId, UserId and Json stay as stored.
        /// </summary>
        public void Update(ChatUserRelation chatUserRelation)
        {
            const string sql = @"UPDATE [dbo].[ChatUserRelations] 
					SET [State] = @state, Name=@name,Enable=@Enable,[HoldTo]=@HoldTo
				WHERE Id=@Id";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@Id", chatUserRelation.Id);
            parameters.Add("@name", chatUserRelation.Name);
            parameters.Add("@Enable", chatUserRelation.Enable);
            parameters.Add("@state", (int)chatUserRelation.State);
            parameters.Add("@HoldTo", chatUserRelation.HoldTo);
            db.Execute(sql, parameters);

        }

        /// <summary>
        /// Null owner entries are dropped. For example, [5, null, 7] becomes the table {5, 7}. The
        /// method returns null when no owner has a value or when states is empty.
        /// </summary>
        public List<ChatUserRelation> Get(List<long?> ownerIds, List<ChatUserRelationState> states)
        {
            if (!ownerIds.FastAny(x => x.HasValue) || !states.FastAny())
                return null;

            var ownerDataTable = ownerIds.Where(x => x.HasValue)
                                    .Select(x => new { Id = x.Value }).ToDataTable();
            var stateDataTable = states
                                    .Select(x => new { Id = (int)x }).ToDataTable();
            
            const string sql = _select + 
				@"
				WHERE cur.[Enable] = 1 
                 AND cur.[OwnerId] IN (SELECT [Id] FROM @OwnerList) 
                 AND cur.[State] IN (SELECT [Id] FROM @IdsTable) order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@OwnerList", ownerDataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"));
            parameters.Add("@IdsTable", stateDataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"));
            
            return db.Query<ChatUserRelation>
            (sql, parameters).ToList();
        }
        /// <summary>
        /// Unlike the other reads, this one has no ORDER BY. An empty states list matches nothing,
        /// and a null one throws in Select.
        /// </summary>
        public List<ChatUserRelation> GetByContact(long contactId,
                                                 IEnumerable<ChatUserRelationState> states)
        {
            var stateDataTable = states.Select(x => new { Id = (int)x }).ToDataTable();

            const string sql = _select + 
				@"
				WHERE cur.[Enable] = 1 AND cur.[ContactId] = @contactId 
                  AND cur.[State] IN (SELECT [Id] FROM @IdsTable)";
            using IDbConnection db = GetConnection();
            var parameters = new DynamicParameters();
            parameters.Add("@contactId", contactId);
            parameters.Add("@IdsTable", stateDataTable.AsTableValuedParameter("[dbo].[BigintIdsTable]"));
            
            return db.Query<ChatUserRelation>
            (sql, parameters).ToList();
        }
    }

    /// <summary>
    /// Row shape for the [dbo].[ChatUserRelationType] table parameter that Save sends. Its identity
    /// is the (OwnerId, ContactId) pair only.
    /// </summary>
    internal sealed class ChatUserRelationData
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }
        public bool Enable { get; set; }
        public int State { get; set; }
        public long? UserId { get; set; }
        public string Json { get; set; }
        public int Type { get; set; }
        public DateTime? HoldTo { get; set; }
        
        /// <summary>
        /// Two rows count as equal when ContactId and OwnerId match, even if every other field
        /// differs. This is what lets Distinct in Save collapse repeated pairs.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }
            var data = obj as ChatUserRelationData;
            return data != null && 
                   this.ContactId == data.ContactId && 
                   this.OwnerId == data.OwnerId;
        }

        /// <summary>
        /// Built from the same two fields as Equals, so equal pairs always hash alike. For example,
        /// ContactId 12 and OwnerId 3 hash the string "12_3". The underscore keeps pairs such as
        /// (1, 23) and (12, 3) from forming the same string.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }
    }
}
