/*
 * Reads and advances a replication cursor per source server in "FederationReplicationCursor",
 * which holds the last applied id from each source. Each call opens its own connection
 * asynchronously and passes the cancellation token to both the connection and the command.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;

namespace Storage.Dal.Postgre.Impl.Federation;

public sealed class ReplicationCursorRepository : RepositoryBase, IReplicationCursorRepository
{
    public ReplicationCursorRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

    public async Task<long> GetLastAppliedIdAsync(long sourceServerId, CancellationToken cancellationToken = default)
    {
        var con = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        using (con)
        {
            // COALESCE turns a missing cursor row into 0, so a source that has never been seen
            // starts from 0.
            const string sql =
                "SELECT COALESCE((SELECT \"LastAppliedId\" FROM public.\"FederationReplicationCursor\" WHERE \"SourceServerId\" = :SourceServerId), 0);";

            return await con.ExecuteScalarAsync<long>(new CommandDefinition(
                commandText: sql,
                parameters: new { SourceServerId = sourceServerId },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
    }

    public async Task SetLastAppliedIdAsync(long sourceServerId, long lastAppliedId, CancellationToken cancellationToken = default)
    {
        var con = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        using (con)
        {
            // An upsert that only moves the cursor forward. With 100 stored, setting 90 or 100
            // changes nothing, UpdatedAt included, while setting 120 stores 120 and refreshes
            // UpdatedAt to the current UTC time. The first call for a source inserts whatever
            // value it is given.
            const string sql =
                "INSERT INTO public.\"FederationReplicationCursor\" (\"SourceServerId\", \"LastAppliedId\", \"UpdatedAt\")" +
                " VALUES (:SourceServerId, :LastAppliedId, timezone('utc', now()))" +
                " ON CONFLICT (\"SourceServerId\") DO UPDATE" +
                " SET \"LastAppliedId\" = EXCLUDED.\"LastAppliedId\", \"UpdatedAt\" = timezone('utc', now())" +
                " WHERE public.\"FederationReplicationCursor\".\"LastAppliedId\" < EXCLUDED.\"LastAppliedId\";";

            await con.ExecuteAsync(new CommandDefinition(
                commandText: sql,
                parameters: new { SourceServerId = sourceServerId, LastAppliedId = lastAppliedId },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
    }
}
