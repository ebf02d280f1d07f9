/*
 * Stores and reads rows in FilePreviewLinks that pair a file with its preview file and an owning
 * entity, using Dapper. Reads send the whole id list as one array parameter that unnest expands
 * into a set. Delete writes the ids into the SQL as literals. Methods that take an ISessionContext
 * open their connection through that session.
 */
using Dapper;

using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files
{
	/// <summary>
	/// Репозиторий сопоставления файла с файлом предпросмотра.
	/// </summary>
	public sealed class FilePreviewRepository : RepositoryBase, IFilePreviewRepository
	{
		/// <inheritdoc cref="IFilePreviewRepository"/>
		public FilePreviewRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

		/// <inheritdoc/>
		public void Add(PreviewFileLink item)
		{
			ArgumentNullException.ThrowIfNull(item);

			var query = "INSERT INTO public.\"FilePreviewLinks\" " +
				"(\"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\") " +
				"SELECT :FileId, :PreviewFileId,:EntityId,:EntityType;";

			// EntityType is cast to its integer code to match the stored column.
			var param = new
			{
				item.FileId,
				item.PreviewFileId,
				item.EntityId,
				EntityType = (int)item.EntityType
			};

			using var connection = GetConnection();
			connection.Execute(query, param);
		}

		/// <inheritdoc/>
		public IEnumerable<PreviewFileLink> GetByFileId(List<long> fileIds)
		{
			// An empty list returns without a query.
			if (!fileIds.FastAny())
			{
				return Array.Empty<PreviewFileLink>();
			}

			// unnest turns the bound array into rows, so one statement handles a list of any
			// length.
			var query = "SELECT \"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\" FROM public.\"FilePreviewLinks\" " +
				"WHERE \"FileId\" IN (SELECT unnest(:fileIds))";

			var param = new
			{
				fileIds
			};

			using var connection = GetConnection();
			// Dapper's Query buffers by default, so the rows are read before the connection is
			// disposed.
			return connection.Query<PreviewFileLink>(query, param);
		}

		/// <inheritdoc/>
		public IEnumerable<PreviewFileLink> GetByEntityId(List<long> entityIds, Server.Contracts.EntityTypes entityType, ISessionContext session)
		{
			if (!entityIds.FastAny())
			{
				return Array.Empty<PreviewFileLink>();
			}

			// The entity type's integer code is written into the SQL. The ids stay a bound array.
			var query = "SELECT \"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\" FROM public.\"FilePreviewLinks\" " +
				"WHERE \"EntityId\" IN (SELECT unnest(:entityIds)) " +
				$"and \"EntityType\" = {(int)entityType}";

			var param = new
			{
				entityIds
			};

			using var connection = GetConnection(session);
			return connection.Query<PreviewFileLink>(query, param);
		}

		/// <inheritdoc/>
		public void Delete(List<long> entityIds, Server.Contracts.EntityTypes entityType, ISessionContext session = null)
		{
			if (!entityIds.Any())
			{
				return;
			}

			// Example: ids 5 and 7 become "5,7" inside IN (...).
			var inJoin = string.Join(",", entityIds);

			var sql = $"DELETE FROM public.\"FilePreviewLinks\" WHERE \"EntityId\" IN ({inJoin}) and \"EntityType\" = {(int)entityType};";
			using var connection = GetConnection(session);
			connection.Execute(sql, entityIds);
		}
	}
}
