/*
 * Keeps per-directory cleanup bookkeeping in DirectoryCleanupStates, one row per DirectoryId.
 * MarkScheduled records when directories were queued, and MarkChecked records when they were
 * processed along with the oldest remaining item's timestamp. Both upsert and overwrite only their
 * own columns plus DirectoryType. Get reads rows back, and DeleteOrphans removes rows whose
 * directory row is gone. Each call opens its own connection without an explicit transaction.
 */
using Dapper;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

/// <summary>PostgreSQL implementation of directory cleanup state storage.</summary>
public sealed class DirectoryCleanupStateRepository : RepositoryBase, IDirectoryCleanupStateRepository
{
	public DirectoryCleanupStateRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <inheritdoc />
	public ICollection<DirectoryCleanupState> Get(ICollection<long> directoryIds)
	{
		// A null or empty input returns an empty list without touching the database.
		if (directoryIds == null || directoryIds.Count == 0)
			return new List<DirectoryCleanupState>(0);

		using var connection = GetConnection();

		// Directories that have no state row are simply absent from the result.
		return connection.Query<DirectoryCleanupState>(
			@"
				SELECT ""DirectoryId"", ""DirectoryType"", ""LastCleanupAt"", ""OldestItemAt"", ""LastScheduledAt""
				FROM public.""DirectoryCleanupStates""
				WHERE ""DirectoryId"" = ANY(:ids);",
			new { ids = directoryIds.ToArray() }).ToList();
	}

	/// <inheritdoc />
	public void MarkChecked(ICollection<long> directoryIds, DirectoryType directoryType)
	{
		if (directoryIds == null || directoryIds.Count == 0)
			return;

		using var connection = GetConnection();

		// For each id, OldestItemAt is the earliest Timestamp among its documents and its child
		// directories not marked deleted, where a null IsDeleted counts as not deleted. It is null
		// for an empty directory. On conflict LastScheduledAt is kept, and a new row leaves it
		// unset.
		connection.Execute(
			@"
				INSERT INTO public.""DirectoryCleanupStates"" (""DirectoryId"", ""DirectoryType"", ""LastCleanupAt"", ""OldestItemAt"")
				SELECT d.id, :directoryType, timezone('utc', now()),
					(SELECT MIN(i.""Timestamp"") FROM (
						SELECT doc.""Timestamp"" FROM public.""Documents"" AS doc WHERE doc.""DirectoryId"" = d.id
						UNION ALL
						SELECT dir.""Timestamp"" FROM public.""DocumentDirectories"" AS dir
						WHERE dir.""ParentId"" = d.id AND COALESCE(dir.""IsDeleted"", false) = false
					) AS i)
				FROM unnest(:ids) AS d(id)
				ON CONFLICT (""DirectoryId"") DO UPDATE SET
					""DirectoryType"" = EXCLUDED.""DirectoryType"",
					""LastCleanupAt"" = EXCLUDED.""LastCleanupAt"",
					""OldestItemAt"" = EXCLUDED.""OldestItemAt"";",
			new { ids = directoryIds.ToArray(), directoryType = (int)directoryType });
	}

	/// <inheritdoc />
	public void MarkScheduled(ICollection<long> directoryIds, DirectoryType directoryType)
	{
		if (directoryIds == null || directoryIds.Count == 0)
			return;

		using var connection = GetConnection();

		// A new row gets only LastScheduledAt, and on conflict the existing LastCleanupAt and
		// OldestItemAt are kept.
		connection.Execute(
			@"
				INSERT INTO public.""DirectoryCleanupStates"" (""DirectoryId"", ""DirectoryType"", ""LastScheduledAt"")
				SELECT d.id, :directoryType, timezone('utc', now())
				FROM unnest(:ids) AS d(id)
				ON CONFLICT (""DirectoryId"") DO UPDATE SET
					""DirectoryType"" = EXCLUDED.""DirectoryType"",
					""LastScheduledAt"" = EXCLUDED.""LastScheduledAt"";",
			new { ids = directoryIds.ToArray(), directoryType = (int)directoryType });
	}

	/// <inheritdoc />
	public int DeleteOrphans()
	{
		using var connection = GetConnection();

		// Returns the number of rows removed. Only the existence of the DocumentDirectories row is
		// checked, regardless of its IsDeleted flag.
		return connection.Execute(
			@"
				DELETE FROM public.""DirectoryCleanupStates"" AS s
				WHERE NOT EXISTS (
					SELECT 1 FROM public.""DocumentDirectories"" AS d WHERE d.""Id"" = s.""DirectoryId"");");
	}
}
