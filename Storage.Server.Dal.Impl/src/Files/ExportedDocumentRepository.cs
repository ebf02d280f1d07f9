/*
 * Keeps two mapping tables and reads a third. ExportedUsers maps a string source user id to a
 * target id and tenant. ExportedDocuments maps a source document id to a target id. Exported users
 * can be read back either by a list of source ids or through the users of a customer. Both Save
 * overloads insert only when the FromId is absent, so a repeated save for the same source leaves
 * the first row unchanged. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;

using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Helpers;


namespace Storage.Server.Dal.Impl.Files
{
	public sealed class ExportedDocumentRepository : RepositoryBase, IExportedDocumentRepository
	{
		public ExportedDocumentRepository() : base(ConstsRepositories.StorageServerConnection) { }

		public void Save(string fromUserId, long toId,int tenant)
		{
			// The NOT EXISTS guard on FromId makes a repeated save a no-op, even when it passes a
			// different ToId or tenant.
			const string query = @"INSERT INTO  [dbo].[ExportedUsers]
							 ([FromId]
						 ,[ToId],[TenantId])
						 SELECT 
						   @FromId
						   ,@ToId,@Tenant WHERE Not exists(SELECT [FromId] FROM  [dbo].[ExportedUsers] d  WHERE d.[FromId]=@FromId);";

			using (var connection = GetConnection())
			{
				var param = new { FromId = fromUserId, ToId = toId,Tenant=tenant };
				connection.Execute(query, param, commandType: CommandType.Text);
			}
		}

		public void Save(List<ExportedDocumentOrDirectory> items)
		{
			if (items == null) { throw new ArgumentNullException(nameof(items)); }
			// Same first-wins guard as the user insert, applied to document mappings. Items are
			// written one statement at a time with no transaction around them.
			const string query = @"INSERT INTO [dbo].[ExportedDocuments]
							 ([FromId]
						 ,[ToId])
						 SELECT 
						   @FromId
						   ,@ToId WHERE Not exists(SELECT [FromId] FROM [dbo].[ExportedDocuments] d  WHERE d.[FromId]=@FromId);";

			using (var connection = GetConnection())
			{
				foreach (var item in items)
				{
					var param = new { FromId = item.FromId, ToId = item.ToId };
					connection.Execute(query, param, commandType: CommandType.Text);
				}
			}
		}

		public ExportedDocumentOrDirectory GetByFromId(long id)
		{
			const string query = @"SELECT [ToId] 
      ,[FromId] FROM [dbo].[ExportedDocuments] d  WHERE d.[FromId]=@FromId;";

			using (var connection = GetConnection())
			{
				var param = new { FromId = id };
				// Returns null when the document has no mapping.
				return connection.Query<ExportedDocumentOrDirectory>(query, param, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		public List<ExportedUser> GetUsers(List<long> userIds)
		{
			// When FastAny reports no ids, an empty list is returned without a query. This also
			// keeps the IN list below from being empty.
			if (userIds.FastAny() ==false)
			{
				return new List<ExportedUser>(0);
			}

			// The ids are comma-joined into the IN list, so [3, 7] gives WHERE d.[FromId] IN
			// (3,7).
			string query = @"SELECT [FromId] 
      ,[ToId],[TenantId] FROM [dbo].[ExportedUsers] d  WHERE d.[FromId] IN (" + string.Join(",", userIds) + ")";


			using (var connection = GetConnection())
			{
			
				return connection.Query<ExportedUser>(query, null,  commandType: CommandType.Text).ToList();
			}
		}

		public ExportedUser GetSingleUsers(int customerId)
		{
			// Finds exported users whose ToId belongs to any user with this CustomerId. Only the
			// first row is returned, or null when there is none.
			string query = $"SELECT [FromId] " +
				$",[ToId],[TenantId] FROM [dbo].[ExportedUsers] d\r\n WHERE d.[ToId] IN (SELECT [Id] FROM [dbo].[Users] u WHERE u.[CustomerId]={customerId})";

			using (var connection = GetConnection())
			{
				return connection.Query<ExportedUser>(query, null, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		public void DeleteByFromId(long id)
		{
			// Removes the document mapping for this source id. A missing id deletes nothing and
			// does not throw.
			const string query = @"DELETE FROM [dbo].[ExportedDocuments]  WHERE  [FromId]=@FromId;";

			using (var connection = GetConnection())
			{
				var param = new { FromId = id };
				connection.Execute(query, param, commandType: CommandType.Text);
			}
		}
	}
}
