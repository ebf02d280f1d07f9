/*
 * Checks DirectoryCleanupStateRepository against PostgreSQL. A directory is scheduled and checked,
 * and its stored state is read back. Once the directory row is gone, DeleteOrphans removes that
 * state.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Files;
using Storage.Server.Contracts.Files;
using Xunit;

namespace Storage.Server.Tests.Dal;

public class DirectoryCleanupStateRepositoryTests
{
    private readonly DirectoryCleanupStateRepository _repository = new(Database.Provider);

    [Fact]
    public void CheckKeepsScheduleIgnoresSoftDeletedChildrenAndOrphansGo()
    {
        using var connection = Database.Provider.GetConnection(Storage.Server.Dal.ConstsRepositories.StorageServerConnection);
        var directoryId = connection.ExecuteScalar<long>(@"INSERT INTO public.""DocumentDirectories"" (""Timestamp"") VALUES (timezone('utc', now())) RETURNING ""Id""");
        var oldest = new DateTime(2020, 1, 2, 3, 4, 5);
        connection.Execute(@"INSERT INTO public.""Documents"" (""DirectoryId"", ""Timestamp"") VALUES (:directoryId, :oldest)", new { directoryId, oldest });
        // A soft-deleted child directory older than the document; it would set the oldest time if
        // it were counted.
        connection.Execute(@"INSERT INTO public.""DocumentDirectories"" (""ParentId"", ""Timestamp"", ""IsDeleted"") VALUES (:directoryId, :older, true)",
            new { directoryId, older = oldest.AddYears(-5) });
        var ids = new[] { directoryId };

        _repository.MarkScheduled(ids, DirectoryType.Default);
        _repository.MarkChecked(ids, DirectoryType.Default);

        var state = Assert.Single(_repository.Get(ids));
        Assert.NotNull(state.LastScheduledAt);
        Assert.NotNull(state.LastCleanupAt);
        // OldestItemAt is the document's time, not that of the older soft-deleted child.
        Assert.Equal(oldest, state.OldestItemAt);

        connection.Execute(@"DELETE FROM public.""DocumentDirectories"" WHERE ""Id"" = :directoryId", new { directoryId });
        // At least one, since DeleteOrphans takes no ids and may remove other orphaned rows as
        // well.
        Assert.True(_repository.DeleteOrphans() >= 1);
        Assert.Empty(_repository.Get(ids));
    }
}
