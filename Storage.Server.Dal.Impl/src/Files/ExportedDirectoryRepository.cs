/*
 * Stores and looks up mappings from a source id (FromId) to a target id (ToId) in the
 * ExportedDirectories table, and deletes them by source id. Each method opens its own connection
 * through GetConnection and disposes it before returning. Save writes a pair only when its FromId
 * is not yet present, so the first mapping saved for a source is the one that stays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Files
{
	public sealed class ExportedDirectoryRepository : RepositoryBase, IExportedDirectoryRepository
	{
		public ExportedDirectoryRepository() : base(ConstsRepositories.StorageServerConnection) { }

		public void Save(List<ExportedDocumentOrDirectory> items)
		{
			if (items == null) { throw new ArgumentNullException(nameof(items));}
			// INSERT ... SELECT ... WHERE NOT EXISTS skips a FromId already in the table; saving
			// (5, 9) and later (5, 12) leaves ToId 9.
			const string query = @"INSERT INTO [dbo].[ExportedDirectories]
							 ([FromId]
						 ,[ToId])
						 SELECT 
						   @FromId
						   ,@ToId WHERE Not exists(SELECT [FromId] FROM [dbo].[ExportedDirectories] d  WHERE d.[FromId]=@FromId);";

			using (var connection = GetConnection())
			{
				foreach (var item in items)
				{
					var param = new { FromId = item.FromId, ToId = item.ToId };
					// Each item runs as its own statement on one connection with no transaction,
					// so items written before a failing one stay saved.
					connection.Execute(query, param, commandType: CommandType.Text);
				}
			}
		}

		public ExportedDocumentOrDirectory GetByFromId(long id)
		{
			const string query = @"SELECT [ToId] 
      ,[FromId] FROM [dbo].[ExportedDirectories] d  WHERE d.[FromId]=@FromId;";

			using (var connection = GetConnection())
			{
				var param = new { FromId = id };
				// FirstOrDefault yields null when no mapping exists for the id.
				return connection.Query<ExportedDocumentOrDirectory>(query, param, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		public void DeleteByFrom(long id)
		{
			const string query = @"DELETE FROM [dbo].[ExportedDirectories]  WHERE [FromId]=@FromId;";

			using (var connection = GetConnection())
			{
				var param = new { FromId = id };
				connection.Execute(query, param, commandType: CommandType.Text);
			}
		}
	}
}
