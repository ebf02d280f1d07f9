/*
 * Keeps the ChatCalls table, one row per call, whose Ended column stays NULL while the call is
 * open. StartCall inserts an open row and either EndCall overload closes it, both stamping times
 * with DateTime.UtcNow rather than taking them from the caller. The read methods return calls by
 * group, or calls in which given users have a ChatCallsHistory row of action type 1 or 3, newest
 * first and paged through SqlHelper.ExecPaging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.V2.Calls;

namespace Storage.Server.Dal.Impl.Chats
{
	public class ChatCallsRepository : RepositoryBase, IChatCallsRepository
	{
		public ChatCallsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}
		
		public void StartCall(CallEntity call)
		{
			var model = new
			{
				chatCallId = call.ChatCallId,
				groupUid = call.GroupUid,
				callUid = call.CallUid,
				callType = (int)call.CallType,
				created = DateTime.UtcNow,
				initiatorId = call.InitiatorId
			};
			// Ended is written as NULL so the row counts as open for the EndCall updates.
			const string query = @"INSERT INTO [dbo].[ChatCalls] ([GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId])
						 VALUES(@groupUid, @callUid, @callType, @created, NULL, @initiatorId, @chatCallId)";

			using (var connection = GetConnection())
				connection.Execute(query, model);
		}
		
		public void EndCall(CallEntity call)
		{
			var model = new
			{
				ended = DateTime.UtcNow,
				groupUid = call.GroupUid,
				callUid = call.CallUid
			};

			// The Ended IS NULL condition leaves an already ended call untouched, so ending it
			// again keeps the first end time; if no open row matches, nothing changes.
			const string query = @"UPDATE [dbo].[ChatCalls] 
							SET [Ended] = @ended 
							WHERE [GroupUid] = @groupUid AND [CallUid] = @callUid AND [Ended] IS NULL";

			using (var connection = GetConnection())
				connection.Execute(query, model);
		}
		
		public void EndCall(string chatCallId)
		{
			var model = new
			{
				ended = DateTime.UtcNow,
				chatCallId
			};

			// Same rule as the other overload, but the row is found by ChatCallId instead of the
			// GroupUid and CallUid pair.
			const string query = @"UPDATE [dbo].[ChatCalls] 
							SET [Ended] = @ended 
							WHERE [ChatCallId] = @chatCallId AND [Ended] IS NULL";

			using (var connection = GetConnection())
				connection.Execute(query, model);
		}

        public List<CallEntity> GetCallsByGroupUid(string groupUid)
        {
			var model = new
			{
				groupUid
			};

			// There is no ORDER BY, so rows come back in whatever order the database returns them.
			const string query = @"SELECT [Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId] , [ChatCallId]
						FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE [GroupUid] = @groupUid";

			using (var connection = GetConnection())
				return connection.Query<CallEntity>(query, model).ToList();
		}

		public EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request)
		{
			var model = new
			{
				userId = request.UserId
			};

			const string fields = @"[Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId]";
			// The query keeps a {0} placeholder and is handed, with the separate field list and
			// request.Paging, to SqlHelper.ExecPaging.
			const string query = @" SELECT {0} 
					  FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE ChatCallId IN
						(SELECT [ChatCallId] 
						FROM [ChatCallsHistory] WITH (NOLOCK) 
						WHERE [SubjectId] = @userId AND [ActionType] IN (1, 3)) 
					ORDER BY [Created] DESC";

			using (var connection = GetConnection())
				return SqlHelper.ExecPaging<CallEntity>(request.Paging, fields, query, connection, model);
		}

		public EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request)
		{
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				// Duplicate ids are dropped before the table-valued parameter is built, so ids 5,
				// 5, 7 become rows 5 and 7; a null UserIds throws from Distinct.
				var ids = request.UserIds.Distinct().Select(a => new
				{
					Id = a
				}).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
				parameters.Add("@ids", ids);

				const string fields = @"[Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId]";
				// A call matches when any listed user, not every one, has a type 1 or 3 history
				// row for it.
				const string query = @" SELECT {0} 
					  FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE ChatCallId IN
						(SELECT [ChatCallId] 
						FROM [ChatCallsHistory] WITH (NOLOCK) 
						WHERE [SubjectId] IN (SELECT [Id] FROM @ids) AND [ActionType] IN (1, 3)) 
					ORDER BY [Created] DESC";
				
				return SqlHelper.ExecPaging<CallEntity>(request.Paging, fields, query, connection, parameters);
			}
		}

	}
}
