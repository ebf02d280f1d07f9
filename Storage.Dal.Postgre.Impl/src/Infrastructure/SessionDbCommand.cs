using System.Data;
using System.Data.Common;
using Npgsql;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Command of a <see cref="PgConnectionWrapper"/>: runs on the session's Npgsql connection, which
/// carries the session's transaction itself.
/// </summary>
internal sealed class SessionDbCommand : DbCommand
{
    private readonly NpgsqlCommand _inner;
    private DbConnection _connection;
    private DbTransaction _transaction;

    public SessionDbCommand(NpgsqlCommand inner, DbConnection connection)
    {
        _inner = inner;
        _connection = connection;
    }

    public override string CommandText { get => _inner.CommandText; set => _inner.CommandText = value; }

    public override int CommandTimeout { get => _inner.CommandTimeout; set => _inner.CommandTimeout = value; }

    public override CommandType CommandType { get => _inner.CommandType; set => _inner.CommandType = value; }

    public override bool DesignTimeVisible { get => _inner.DesignTimeVisible; set => _inner.DesignTimeVisible = value; }

    public override UpdateRowSource UpdatedRowSource { get => _inner.UpdatedRowSource; set => _inner.UpdatedRowSource = value; }

    // The Npgsql connection itself is shown, so that Dapper sees PostgreSQL and passes a list as one array parameter
    // (for "= ANY(@ids)"), as it does on a plain connection.
    protected override DbConnection DbConnection { get => _inner.Connection ?? _connection; set => _connection = value; }

    protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

    protected override DbTransaction DbTransaction
    {
        get => _transaction;
        set
        {
            _transaction = value;
            // Only a real Npgsql transaction is passed on; a joined one is the connection's own.
            _inner.Transaction = value as NpgsqlTransaction;
        }
    }

    public override void Cancel() => _inner.Cancel();

    public override int ExecuteNonQuery() => _inner.ExecuteNonQuery();

    public override object ExecuteScalar() => _inner.ExecuteScalar();

    public override void Prepare() => _inner.Prepare();

    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => _inner.ExecuteNonQueryAsync(cancellationToken);

    public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken) => _inner.ExecuteScalarAsync(cancellationToken);

    protected override DbParameter CreateDbParameter() => _inner.CreateParameter();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        // The session keeps its connection open, so CloseConnection is dropped.
        return _inner.ExecuteReader(behavior & ~CommandBehavior.CloseConnection);
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        return await _inner.ExecuteReaderAsync(behavior & ~CommandBehavior.CloseConnection, cancellationToken).ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
        }

        base.Dispose(disposing);
    }
}
