using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Base of the PostgreSQL repositories: opens connections under one connection name, or takes the
/// connection of a session so that several repositories share it (and its transaction).
/// </summary>
public abstract class RepositoryBase
{
    protected RepositoryBase(IConnectionProvider connectionProvider, string connectionName)
    {
        ConnectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
        ConnectionName = connectionName;
    }

    /// <summary>
    /// For a repository whose connection string is built from the configuration rather than read
    /// under its own name.
    /// </summary>
    protected RepositoryBase(IConnectionProvider connectionProvider, string connectionName, Func<IConfiguration, string> connectionStringFactory)
        : this(connectionProvider, connectionName)
    {
        ConnectionStringFactory = connectionStringFactory ?? throw new ArgumentNullException(nameof(connectionStringFactory));
    }

    private Func<IConfiguration, string> ConnectionStringFactory { get; }

    protected IConnectionProvider ConnectionProvider { get; }

    protected string ConnectionName { get; }

    /// <summary>
    /// A new opened connection; disposing it returns it to the pool.
    /// </summary>
    protected IDbConnection GetConnection()
    {
        return ConnectionStringFactory == null
            ? ConnectionProvider.GetConnection(ConnectionName)
            : ConnectionProvider.GetConnection(ConnectionName, ConnectionStringFactory);
    }

    /// <summary>
    /// A new connection opened asynchronously; disposing it returns it to the pool.
    /// </summary>
    protected async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
    {
        return await ConnectionProvider.GetConnectionAsync(ConnectionName, ConnectionStringFactory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a session, a new opened connection. With one, the session's connection for this
    /// repository's name, wrapped so that disposing it leaves the session's connection open.
    /// </summary>
    protected IDbConnection GetConnection(ISessionContext sessionContext)
    {
        if (sessionContext == null)
        {
            return GetConnection();
        }

        var container = sessionContext.Get(ConnectionName);
        return new PgConnectionWrapper(GetUnderlyingPgConnection(container.Connection));
    }

    /// <summary>
    /// The Npgsql connection behind a connection from <see cref="GetConnection()"/> or a session.
    /// </summary>
    protected static NpgsqlConnection GetUnderlyingPgConnection(IDbConnection connection)
    {
        return connection switch
        {
            NpgsqlConnection npgsqlConnection => npgsqlConnection,
            PgConnectionWrapper sessionConnection => sessionConnection.Inner,
            null => throw new ArgumentNullException(nameof(connection)),
            _ => throw new ArgumentException($"Connection of type {connection.GetType().FullName} is not a PostgreSQL connection.", nameof(connection))
        };
    }
}
