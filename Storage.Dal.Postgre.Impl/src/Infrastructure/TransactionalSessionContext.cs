/*
 * Opens a connection and begins a transaction in the constructor, then registers that connection
 * as the session's container for its name so that Get returns it. Commit or Rollback ends the
 * transaction and removes its entry from SessionTransactions. After-commit actions run only after
 * a successful commit and are dropped on rollback. Disposing while the transaction is still open
 * rolls it back before the base class disposes the connection.
 */
using System.Data;
using Npgsql;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// A session whose connection for one name runs in a transaction. Commit runs the actions
/// registered with <see cref="AfterCommit"/>; disposing without commit rolls back.
/// </summary>
internal sealed class TransactionalSessionContext : SessionContext, ITransactionalSessionContext
{
    private readonly NpgsqlConnection _connection;
    private readonly List<Action> _afterCommit = new();
    private NpgsqlTransaction _transaction;

    public TransactionalSessionContext(IConnectionProvider connectionProvider, string connectionName, IsolationLevel isolationLevel)
        : base(connectionProvider)
    {
        // The cast needs the provider to return an NpgsqlConnection.
        _connection = (NpgsqlConnection)connectionProvider.GetConnection(connectionName);
        try
        {
            _transaction = _connection.BeginTransaction(isolationLevel);
        }
        catch
        {
            // No container owns the connection yet, so it is disposed here before the exception
            // propagates.
            _connection.Dispose();
            throw;
        }

        SessionTransactions.Set(_connection, _transaction);
        AddContainer(new DbConnectionContainer(connectionName, _connection));
    }

    public bool HasActiveTransaction => _transaction != null;

    public void AfterCommit(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _afterCommit.Add(action);
    }

    public void Commit()
    {
        if (_transaction == null)
        {
            throw new InvalidOperationException("The session has no active transaction.");
        }

        // If the commit throws, the transaction stays set, the actions do not run, and Dispose
        // later attempts a rollback.
        _transaction.Commit();
        EndTransaction();

        // The actions run only once the data they depend on is committed.
        var actions = _afterCommit.ToArray();
        // The list is copied and cleared first, so an action may register another one without
        // disturbing the loop. An action that throws stops the ones after it.
        _afterCommit.Clear();
        foreach (var action in actions)
        {
            action();
        }
    }

    public void Rollback()
    {
        if (_transaction == null)
        {
            return;
        }

        _transaction.Rollback();
        EndTransaction();
        _afterCommit.Clear();
    }

    private void EndTransaction()
    {
        SessionTransactions.Remove(_connection);
        _transaction.Dispose();
        _transaction = null;
    }

    protected override void Dispose(bool disposing)
    {
        // After Commit or Rollback the transaction is null, so nothing is rolled back here.
        if (disposing && _transaction != null)
        {
            try
            {
                Rollback();
            }
            catch (NpgsqlException)
            {
                // A broken connection has already lost its transaction.
                SessionTransactions.Remove(_connection);
                _transaction = null;
            }
        }

        base.Dispose(disposing);
    }
}
