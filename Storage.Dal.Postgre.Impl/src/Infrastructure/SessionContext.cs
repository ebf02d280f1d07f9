/*
 * Hands out one connection container per connection name for the life of a session, creating each
 * one lazily under a lock and disposing them all when the session ends. When built over an outer
 * session, every Get is forwarded to it, so nested code shares the outer connections and this
 * session has nothing of its own to dispose. Subclasses can register containers ahead of time
 * through AddContainer.
 */
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// A unit of work over one connection per connection name, opened on first use and disposed with
/// the session. A session made over an outer one hands out the outer session's connections and
/// leaves them to it.
/// </summary>
internal class SessionContext : ISessionContext
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly ISessionContext _externalContext;
    private readonly Dictionary<string, IDbConnectionContainer> _containers = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private bool _disposed;

    public SessionContext(IConnectionProvider connectionProvider, ISessionContext externalContext = null)
    {
        _connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
        _externalContext = externalContext;
    }

    public IDbConnectionContainer Get(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Get on a disposed session throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_externalContext != null)
        {
            return _externalContext.Get(name);
        }

        // The lock makes two threads asking for the same name share one connection instead of
        // opening two.
        lock (_sync)
        {
            if (!_containers.TryGetValue(name, out var container))
            {
                container = CreateContainer(name);
                _containers.Add(name, container);
            }

            return container;
        }
    }

    protected IConnectionProvider ConnectionProvider => _connectionProvider;

    protected virtual IDbConnectionContainer CreateContainer(string name)
    {
        // The connection is opened here, on the first Get for the name, not when the session is
        // created.
        return new DbConnectionContainer(name, _connectionProvider.GetConnection(name));
    }

    protected void AddContainer(IDbConnectionContainer container)
    {
        lock (_sync)
        {
            // An entry with the same name is replaced, so Get then returns the container added
            // here.
            _containers[container.ConnectionName] = container;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose, or a call from a finalizer path, does nothing.
        if (_disposed || !disposing)
        {
            return;
        }

        _disposed = true;
        lock (_sync)
        {
            foreach (var container in _containers.Values)
            {
                container.Dispose();
            }

            _containers.Clear();
        }
    }
}
