/*
 * Reads and writes rows of the Files table. It covers a paged, filtered and sorted listing with a
 * matching count, single and per-document reads, inserts and updates, and bulk changes of owner,
 * directory and storage. Get and Count both build their filters through GetConditions, so a page
 * and its total use the same conditions. Save and Update both go through UpdateInternal, which
 * inserts a file when its Id is 0 and writes the new id back to the entity, and otherwise updates
 * the row by Id. Each public method opens its own connection with GetConnection and disposes it
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

using Consts = Storage.Server.Dal.ConstsRepositories;

namespace Storage.Server.Dal.Impl.Files
{
	public sealed partial class FileRepository : RepositoryBase, IFileRepository
	{
		#region Инициализация

		public FileRepository() : base(ConstsRepositories.StorageServerConnection) { }
		#endregion
		/// <summary>
		/// Sets OwnerId on every listed file in one UPDATE. The ids are comma-joined into the IN
		/// list, so [4, 9] gives WHERE [Id] IN (4,9).
		/// </summary>
		public void UpdateOwners(List<long> ids, long userId)
		{
			string command = @"UPDATE [dbo].[Files]
						   SET [OwnerId]=@userId
					  WHERE [Id] IN (" + string.Join(",", ids) + ");";

			var param = new { userId = userId };

			using (var connection = GetConnection())
			{
				connection.Execute(command, param, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Получение списка фалов
		/// </summary>
		public List<FileEntity> Get(GetFileListOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}


			// Besides the WHERE fragments, GetConditions creates the parameter set, which already
			// holds @offset and @limit.
			var conditions = GetConditions(options, out var param);

			var limitTop = string.Empty;
			var limitFooter = string.Empty;

			// Offset 0 uses TOP (@limit). Any other offset appends OFFSET/FETCH after ORDER BY, so
			// Offset 20 with Count 10 returns rows 21–30 in sort order.
			if (options.Offset == 0)
			{
				limitTop = " TOP (@limit)";
			}
			else
			{
				limitFooter = " OFFSET @offset ROWS FETCH FIRST @limit ROWS ONLY";
			}

			// The default is descending. A SortOrder of 0 clears the keyword so SQL Server sorts
			// ascending, and any other value keeps DESC.
			string sortOrder = "DESC";

			if (options.SortOrder.HasValue)
			{
				if (options.SortOrder.Value == 0)
					sortOrder = "";
			}

			string sortField = string.Empty;
			string orderExpression = "f.[Id]";
			if (!string.IsNullOrEmpty(options.SortField))
			{
				// SortField must be a DocumentSortField name. Enum.Parse is case-sensitive here
				// and throws ArgumentException for an unknown name.
				switch ((DocumentSortField)Enum.Parse(typeof(DocumentSortField), options.SortField))
				{
					case DocumentSortField.Id:
						orderExpression = "f.[Id]";
						break;
					// Date and UpdateDate both sort on the same Timestamp column.
					case DocumentSortField.Date:
						orderExpression = "f.[Timestamp]";
						break;
					case DocumentSortField.Author:
						// The author sort needs the owner's contact name, so this join text goes
						// between FROM and WHERE. LEFT JOIN keeps files that have no owner or
						// contact, and they sort with a NULL FullName.
						sortField = " LEFT JOIN [dbo].[Users] u  on u.[Id]=f.[OwnerId]  LEFT JOIN [dbo].[Contacts] c    on c.[Id]=u.[ContactId] ";
						orderExpression = "c.[FullName]";
						break;
					case DocumentSortField.Name:
						orderExpression = "f.[Name]";
						break;
					case DocumentSortField.Type:
						orderExpression = "f.[MimeType]";
						break;
					case DocumentSortField.Size:
						orderExpression = "f.[Size]";
						break;
					case DocumentSortField.UpdateDate:
						orderExpression = "f.[Timestamp]";
						break;
					default:
						break;
				}
			}

			var where = SqlHelper.GetWhere(conditions, " AND ");

			// WITH(nolock) reads without shared locks, so uncommitted rows can appear. StorageId,
			// IsEncrypted and IsLocal are not selected and keep their default values on the
			// returned entities.
			var command = $@"SELECT{limitTop}  f.[Id]
				  ,f.[Name]
				  ,f.[Status]
				  ,f.[MimeType]
				  ,f.[Json]
				  ,f.[Size]
				  ,f.[Description]
				  ,f.[OwnerId]
				  ,f.[ExternalId]
				  ,f.[Timestamp]
				  ,f.[AccessModifier],f.[DirectoryId]
			  FROM [dbo].[Files] f WITH(nolock) {sortField} {where} ORDER BY {orderExpression} {sortOrder} {limitFooter}";

			using (IDbConnection connection = GetConnection())
			{
				var data = connection.Query<FileEntity>(sql: command, param: param, commandType: CommandType.Text).ToList();

				return data;
			}
		}

		private static List<string> GetConditions(GetFileListOptions options, out DynamicParameters param)
		{
			var conditions = new List<string>();
			param = new DynamicParameters();
			// @offset and @limit are always added, even though each query form uses only part of
			// them and the Count query uses neither.
			param.Add("@offset", options.Offset);
			param.Add("@limit", options.Count);

			if (options.User != null)
			{
				// The user filter limits results to that owner's files that sit in no directory.
				conditions.Add($"f.[OwnerId] = " + options.User.Id + " AND f.[DirectoryId] is null");
			}

			// A null or empty Ids list adds no filter, so all files match on this criterion.
			if (options.Ids != null && options.Ids.Count > 0)
			{
				var ids = String.Join(",", options.Ids);


				conditions.Add("f.[Id] IN (" + ids + ")");
			}

			if (!string.IsNullOrWhiteSpace(options.Query))
			{
				// The search text is wrapped in %, so "rep" matches "report.pdf" in either Name or
				// Description.
				param.Add("@query", "%" + options.Query + "%");


				conditions.Add("(f.[Name] LIKE @query OR f.[Description] LIKE @query)");
			}

			return conditions;
		}

		/// <summary>
		/// Получение количества файлов
		/// </summary>
		public long Count(GetFileListOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}

			var conditions = GetConditions(options, out var param);



			// Uses the same conditions without paging or sorting, so it gives the total number of
			// matches regardless of Offset and Count.
			var command = $"SELECT COUNT(f.[Id]) FROM [dbo].[Files] AS f WITH(nolock) {SqlHelper.GetWhere(conditions, " AND ")}";

			using (IDbConnection connection = GetConnection())
			{
				var data = connection.Query<long>(sql: command, param: param, commandType: CommandType.Text).First();

				return data;
			}
		}

		/// <summary>
		/// Items are saved in order on one connection. New items come back in the same list with
		/// their Id filled in.
		/// </summary>
		public List<FileEntity> Save(List<FileEntity> items, bool isTemporary = false)
		{
			if (items == null)
			{
				throw new ArgumentNullException(nameof(items));
			}

			using (IDbConnection connection = GetConnection())
 			{
				foreach (var item in items)
				{
					UpdateInternal(item, connection);
				}

				return items;
			}
		}

		public void UpdateDirectory(long id, long directoryId)
		{
			// Moves one file into the given directory. An id with no row changes nothing.
			string command = @"UPDATE [dbo].[Files]
						   SET [DirectoryId]=@DirectoryId
					  WHERE [Id]=@Id;";

			var param = new { DirectoryId = directoryId, Id = id };

			using (var connection = GetConnection())
			{
				connection.Execute(command, param, commandType: CommandType.Text);
			}
		}

		private static void UpdateInternal(FileEntity entity, IDbConnection connection)
		{

			var sp_insert = @"INSERT INTO [dbo].[Files]
						   ([Name]
						   ,[Status]
						   ,[MimeType]
						   ,[Json]
						   ,[Size]
						   ,[Description]
						   ,[OwnerId]
						   ,[ExternalId]
						   ,[DirectoryId]
						   ,[AccessModifier])
					 VALUES
						   (@Name
						   ,@Status
						   ,@MimeType
						   ,@Json
						   ,@Size
						   ,@Description
						   ,@OwnerId
						   ,@ExternalId		
						   ,@DirectoryId
						   ,@AccessModifier);
			        select @@identity;";

			var sp_update = @"UPDATE [dbo].[Files]
						   SET [Name]=@Name
						   ,[Status]=@Status
						   ,[MimeType]=@MimeType
						   ,[Json]=@Json
						   ,[Size]=@Size
						   ,[Description]=@Description
						   ,[OwnerId]=@OwnerId
						   ,[ExternalId]=@ExternalId,[DirectoryId]=@DirectoryId					   
						   ,[AccessModifier]=@AccessModifier WHERE [Id]=@Id;";


			var param = new
			{
				entity.Id,
				entity.Status,
				entity.MimeType,
				entity.Name,
				entity.ExternalId,
				Json = string.IsNullOrEmpty(entity.Json) ? "{}" : entity.Json,
				entity.Size,
				entity.Description,
				entity.OwnerId,
				entity.AccessModifier,
				entity.DirectoryId
			};

			// An Id of 0 marks a new file. The batch ends with SELECT @@identity, whose value
			// becomes the entity's Id, so later saves of the same object update instead of
			// inserting again.
			if (entity.Id == 0)
			{
				entity.Id = connection.ExecuteScalar<long>(sp_insert, param, commandType: CommandType.Text);
			}
			else
			{
				// The update leaves Timestamp, StorageId, IsEncrypted and IsLocal as they are in
				// the row.
				connection.Execute(sp_update, param, commandType: CommandType.Text);
			}


		}

		/// <summary>
		/// This is the only read here that loads StorageId, IsEncrypted and IsLocal. Dapper buffers
		/// Query by default, so the rows are read before the connection is disposed.
		/// </summary>
		public IEnumerable<FileEntity> GetFilesByStorageId(long storageId)
		{
			using IDbConnection connection = GetConnection();

			var query = "SELECT [Id] " +
							",[Name] " +
							",[Status] " +
							",[MimeType]  " +
							",[Json] " +
							",[Size] " +
							",[Description] " +
							",[OwnerId] " +
							",[ExternalId] " +
							",[Timestamp] " +
							",[AccessModifier]" +
							",[DirectoryId] " +
							",[StorageId] " +
							",[IsEncrypted] " +
							",[IsLocal] " +
						"FROM [dbo].[Files] WHERE [StorageId] = @storageId";

			return connection.Query<FileEntity>(sql: query, param: new { storageId }, commandType: CommandType.Text);
		}

		public void Update(FileEntity item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			using var connection = GetConnection();

			UpdateInternal(item, connection);
		}

		public bool ContainsFilesInStorage(long storageId)
		{
			// A storageId of 0 is rejected before any query runs.
			if (storageId == 0)
			{
				throw new ArgumentException(null, nameof(storageId));
			}

			// EXISTS stops at the first matching file. The result is cast to BIT so that it maps
			// to bool.
			var query = @"SELECT CAST(CASE WHEN EXISTS(SELECT 1 FROM [dbo].[Files] WHERE [StorageId] = @StorageId) 
					THEN 1 
					ELSE 0 
					END AS BIT)";

			var param = new { StorageId = storageId };

			using (var connection = GetConnection())
			{
				var data = connection.ExecuteScalar<bool>(query, param);
				return data;
			}
		}

		/// <summary>
		/// Returns only ids, in ascending order. With a limit, OFFSET 0 ... FETCH NEXT keeps the
		/// first ones, so limit 100 gives the 100 lowest ids in the storage. Without a limit, every
		/// id is returned.
		/// </summary>
		public ICollection<long> GetFilesByStorageId(
            long storageId,
            int? limit = null)
        {
            var command =
                $"SELECT [Id] FROM [dbo].[Files] " +
                $"WHERE [StorageId] = {storageId} " +
                $"ORDER BY [Id]  ";

			if (limit.HasValue)
			{
				command += $"OFFSET 0 ROWS FETCH NEXT {limit} ROWS ONLY";
			}

            using var connection = GetConnection();

            var result = connection.Query<long>(sql: command, param: null, commandType: CommandType.Text, buffered: true);

            return result.ToList();
        }
		
		public void UpdateStorage(List<long> ids, long storageId)
		{
			// A null or empty list returns before building the query, so the IN list is never
			// empty.
			if (ids == null || ids.Count == 0)
			{
				return;
			}

			string command = @"UPDATE [dbo].[Files] SET [StorageId]=@storageId WHERE [Id] IN (" + string.Join(",", ids) + ")";

			var param = new { storageId = storageId };

			using (var connection = GetConnection())
			{
				connection.Execute(command, param, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Получение файла
		/// </summary>
		public FileEntity Get(long id)
		{
			// Returns null when no file has this id.
			var command = @"SELECT [Id]
				  ,[Name]
				  ,[Status]
				  ,[MimeType]
				  ,[Json]
				  ,[Size]
				  ,[Description]
				  ,[OwnerId]
				  ,[ExternalId]
				  ,[Timestamp]
				  ,[AccessModifier],[DirectoryId]
			  FROM [dbo].[Files] with(nolock) where [Id]=@id";


			using (IDbConnection connection = GetConnection())
			{
				var data = connection.Query<FileEntity>(sql: command, param: new { id = id }, commandType: CommandType.Text).FirstOrDefault();
				return data;
			}
		}

		

		public bool Delete(long fileId, ISessionContext sessionContext = null)
		{
			const string query = @"DELETE FROM [dbo].[Files] WHERE [Id]=@id";

			using (var connection = GetConnection())
			{
				// Returns true only when a row was deleted, and false when no file had the id.
				return connection.Execute(query, new { id = fileId }, commandType: CommandType.Text) > 0;
			}
		}

		public IEnumerable<FileEntity> GetByDocument(long documentId)
		{
			// Files are reached through DocumentVersions. A file linked by several version rows of
			// the document appears once for each of them.
			var query = @"	SELECT f.[Id],f.[Name],f.[Status],f.[MimeType],f.[Json],f.[Size],f.[Description],f.[OwnerId],f.[ExternalId],f.[Timestamp],f.[AccessModifier],f.[DirectoryId]
							FROM [dbo].[DocumentVersions] dv
							JOIN [dbo].[Files] f ON f.Id = dv.FileId
							WHERE dv.DocumentId = @docId";

			using var connection = GetConnection();

			return connection.Query<FileEntity>(
				sql: query,
				param: new { docId = documentId },
				commandType: CommandType.Text).ToList();
		}

        public int CountFilesByStorageId(long storageId)
        {
			using var connection = GetConnection();

            var query = @"SELECT COUNT(*) FROM [dbo].[Files] WHERE [StorageId] = @StorageId";
            // Counts every file row assigned to the storage, with no status filter.
            return connection.ExecuteScalar<int>(query, new { StorageId = storageId });
         }
	}
}
