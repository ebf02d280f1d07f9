/*
 * Writes and reads rows of the ChatCallsHistory table, one row per action taken on a chat call,
 * through Dapper on a connection from RepositoryBase. Save appends a row; GetCallHistory returns
 * every row for a ChatCallId, and GetCallMembers narrows those rows to the distinct subject ids
 * whose action type is 1 or 3.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.V2.Calls;

namespace Storage.Server.Dal.Impl.Chats
{
	public class ChatCallsHistoryRepository : RepositoryBase, IChatCallsHistoryRepository
	{
		public ChatCallsHistoryRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}
		
		public void Save(ChatCallActionEntity action)
		{
			// ActionType is stored as its int value, which is what the numeric IN (1,3) filter in
			// GetCallMembers compares against.
			var model = new
			{
				chatCallId = action.ChatCallId,
				groupUid = action.GroupUid,
				callUid = action.CallUid,
				subjectId = action.SubjectId,
				actionType = (int)action.ActionType,
				objectId = action.ObjectId,
				time = action.Time
			};

			const string query = @"INSERT INTO [dbo].[ChatCallsHistory] ([GroupUid], [CallUid], [SubjectId], [ActionType], [ObjectId], [Time], [ChatCallId])
							VALUES (@groupUid, @callUid, @subjectId, @actionType, @objectId, @time, @chatCallId)";

			using (var connection = GetConnection())
				connection.Execute(query, model);
		}
		
		public List<ChatCallActionEntity> GetCallHistory(string chatCallId)
		{
			const string query = @"SELECT [GroupUid], [CallUid], [SubjectId], [ActionType], [ObjectId], [Time], [ChatCallId]
							FROM [dbo].[ChatCallsHistory] WITH (NOLOCK)
							WHERE [ChatCallId] = @chatCallId";

			using (var connection = GetConnection())
				return connection.Query<ChatCallActionEntity>(query, new { chatCallId }).ToList();
		}
		
		public List<long> GetCallMembers(string chatCallId)
		{
			// DISTINCT returns each subject once, so a subject with actions 1, 3 and 1 on the same
			// call yields a single id.
			const string query = @"SELECT DISTINCT[SubjectId] 
							FROM [dbo].[ChatCallsHistory] WITH (NOLOCK)
							WHERE [ChatCallId] = @chatCallId AND [ActionType] in (1,3) ";

			using (var connection = GetConnection())
				return connection.Query<long>(query, new { chatCallId }).ToList();
		}
	}
}
