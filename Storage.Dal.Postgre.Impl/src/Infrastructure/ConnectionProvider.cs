/*
 * Turns connection names into open Npgsql connections. Each name gets one NpgsqlDataSource,
 * created on first use from either the ConnectionStrings section or a caller's factory over the
 * configuration, and kept for the life of the provider. Every later call for that name opens a
 * pooled connection from the same source. A missing or blank connection string throws
 * InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Reads connection strings from the ConnectionStrings section of the configuration, under the
/// names in <c>ConstsRepositories</c>, and opens pooled Npgsql connections from them.
/// </summary>
public class ConnectionProvider : IConnectionProvider
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Data sources are cached by connection name, compared ordinally, so names that differ only in
    /// case get separate sources and pools.
    /// </summary>
    private readonly ConcurrentDictionary<string, NpgsqlDataSource> _dataSources = new(StringComparer.Ordinal);

    public ConnectionProvider(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public string GetConnectionString(string connectionName)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionName);
        var connectionString = _configuration.GetConnectionString(connectionName);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException($"Connection string '{connectionName}' is not configured in ConnectionStrings.");
        }

        return connectionString;
    }

    public IDbConnection GetConnection(string connectionName)
    {
        // The connection returned is already open, and disposing it hands it back to the pool.
        return GetDataSource(connectionName, null).OpenConnection();
    }

    public IDbConnection GetConnection(string connectionName, Func<IConfiguration, string> connectionStringFactory)
    {
        return GetDataSource(connectionName, connectionStringFactory).OpenConnection();
    }

    public async Task<NpgsqlConnection> GetConnectionAsync(string connectionName, Func<IConfiguration, string> connectionStringFactory, CancellationToken cancellationToken)
    {
        return await GetDataSource(connectionName, connectionStringFactory).OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
    }

    private NpgsqlDataSource GetDataSource(string connectionName, Func<IConfiguration, string> connectionStringFactory)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionName);
        // One data source per name keeps one pool per connection string.
        return _dataSources.GetOrAdd(connectionName, name =>
        {
            // The factory is consulted only when the name is first cached; a later call with
            // another factory for the same name gets the cached source. Under a race, GetOrAdd can
            // run this delegate more than once but keeps one result.
            var connectionString = connectionStringFactory == null ? GetConnectionString(name) : connectionStringFactory(_configuration);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException($"No connection string could be built for '{name}'.");
            }

            return NpgsqlDataSource.Create(connectionString);
        });
    }
}
