/*
 * Creates sessions over one connection provider. A plain session opens connections only as they
 * are asked for, while a transactional one opens its connection and begins its transaction at
 * once.
 */
using System.Data;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Opens sessions over the PostgreSQL connections, with or without a transaction.
/// </summary>
public class SessionProvider : ISessionProvider, ITransactionalSessionProvider
{
    private readonly IConnectionProvider _connectionProvider;

    public SessionProvider(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
    }

    public ISessionContext Get(ISessionContext externalContext = null)
    {
        return new SessionContext(_connectionProvider, externalContext);
    }

    public ITransactionalSessionContext BeginTransaction(string connectionName, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionName);
        // An empty name throws before any connection opens; the isolation level defaults to read
        // committed.
        return new TransactionalSessionContext(_connectionProvider, connectionName, isolationLevel);
    }
}
