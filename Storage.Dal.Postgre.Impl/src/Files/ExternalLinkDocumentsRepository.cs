/*
 * Reads and writes URL records with a creation time in a PostgreSQL table through Dapper, and each
 * method opens and disposes its own connection. Save inserts or updates each item and writes new
 * ids back into the caller's objects; the other methods read or delete by id set or by directory.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Contracts.Entities;

namespace Storage.Dal.Postgre.Impl.Files
{
	public sealed class ExternalLinkDocumentsRepository : RepositoryBase, IExternalLinkDocumentsRepository
	{
		public ExternalLinkDocumentsRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public List<ExternalLinkDocuments> Save(List<ExternalLinkDocuments> externalLinks)
		{
			ArgumentNullException.ThrowIfNull(externalLinks, nameof(externalLinks));

			using var connection = GetConnection();
			foreach (var link in externalLinks)
			{
				var parameters = new { link.Id, link.Url };
				// An Id of 0 marks a new row. The database-generated Id from RETURNING is written
				// into the same object, and the same list instance is returned.
				if (link.Id == 0)
				{
					link.Id = connection.ExecuteScalar<long>(
						@"INSERT INTO public.""ExternalLinks"" (""Url"", ""CreatedAt"") VALUES (:Url, timezone('utc', now())) RETURNING ""Id"";",
						parameters);
				}
				else
				{
					// Only Url changes here, so CreatedAt keeps its insert-time value.
					connection.Execute(
						@"UPDATE public.""ExternalLinks"" SET ""Url"" = :Url WHERE ""Id"" = :Id;",
						parameters);
				}
			}

			return externalLinks;
		}

		public List<ExternalLinkDocuments> Get(List<long> ids)
		{
			ArgumentNullException.ThrowIfNull(ids, nameof(ids));
			// An empty id list returns early and never reaches the database.
			if (ids.Count == 0)
				return new List<ExternalLinkDocuments>();

			using var connection = GetConnection();
			return connection.Query<ExternalLinkDocuments>(
					@"SELECT ""Id"", ""Url"", ""CreatedAt"" FROM public.""ExternalLinks"" WHERE ""Id"" = ANY(:ids);",
					new { ids = ids.ToArray() })
				.ToList();
		}

		public List<ExternalLinkDocuments> GetByDirectoryId(long directoryId)
		{
			using var connection = GetConnection();
			// Links are found through the ExternalLinkDirectory join table, so a link joined twice
			// to one directory appears twice.
			return connection.Query<ExternalLinkDocuments>(
					@"SELECT el.""Id"", el.""Url"", el.""CreatedAt"" FROM public.""ExternalLinks"" el INNER JOIN public.""ExternalLinkDirectory"" eld ON el.""Id"" = eld.""ExternalLinkId"" WHERE eld.""DirectoryId"" = :directoryId;",
					new { directoryId })
				.ToList();
		}

		public void Remove(List<long> ids)
		{
			ArgumentNullException.ThrowIfNull(ids, nameof(ids));
			if (ids.Count == 0)
				return;

			using var connection = GetConnection();
			connection.Execute(
				@"DELETE FROM public.""ExternalLinks"" WHERE ""Id"" = ANY(:ids);",
				new { ids = ids.ToArray() });
		}
	}
}
