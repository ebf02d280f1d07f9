using System.Data;
using System.Data.Common;
using Npgsql;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// A session's connection as handed to a repository: closing or disposing it does nothing, since
/// the session owns the connection. A transaction begun on it while the session already holds one
/// joins the session's transaction, which the session commits or rolls back.
/// </summary>
internal sealed class PgConnectionWrapper : DbConnection
{
    public PgConnectionWrapper(NpgsqlConnection inner)
    {
        Inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public NpgsqlConnection Inner { get; }

    /// <summary>
    /// True while the session holds a transaction on the connection; a repository then works
    /// inside it instead of beginning and committing its own.
    /// </summary>
    public bool HasActiveTransaction => SessionTransactions.TryGet(Inner, out _);

    /// <summary>
    /// The session's transaction on the connection, or null when the session holds none.
    /// </summary>
    public NpgsqlTransaction Transaction => SessionTransactions.TryGet(Inner, out var transaction) ? transaction : null;

    public override string ConnectionString
    {
        get => Inner.ConnectionString;
        set => throw new NotSupportedException("The connection string of a session connection cannot be changed.");
    }

    public override string Database => Inner.Database;

    public override string DataSource => Inner.DataSource;

    public override string ServerVersion => Inner.ServerVersion;

    public override ConnectionState State => Inner.State;

    public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

    public override void Close()
    {
        // The session closes its connection when it is disposed.
    }

    public override void Open()
    {
        if (Inner.State == ConnectionState.Closed)
        {
            Inner.Open();
        }
    }

    public override Task OpenAsync(CancellationToken cancellationToken)
    {
        return Inner.State == ConnectionState.Closed ? Inner.OpenAsync(cancellationToken) : Task.CompletedTask;
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        // Npgsql has one transaction per connection; when the session already holds it, the
        // repository's unit of work runs inside the session's transaction.
        return HasActiveTransaction
            ? new JoinedDbTransaction(this, isolationLevel)
            : Inner.BeginTransaction(isolationLevel);
    }

    protected override DbCommand CreateDbCommand()
    {
        return new SessionDbCommand(Inner.CreateCommand(), this);
    }

    protected override void Dispose(bool disposing)
    {
        // The session owns and disposes the connection.
    }

    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Stands for the session's transaction inside a repository: commit and rollback are left to
    /// the session.
    /// </summary>
    private sealed class JoinedDbTransaction(DbConnection connection, IsolationLevel isolationLevel) : DbTransaction
    {
        public override IsolationLevel IsolationLevel { get; } = isolationLevel;

        protected override DbConnection DbConnection { get; } = connection;

        public override void Commit()
        {
        }

        public override void Rollback()
        {
        }
    }
}
