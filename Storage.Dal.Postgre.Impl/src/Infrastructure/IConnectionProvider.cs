using System.Data;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Hands out PostgreSQL connections by the connection names in <c>ConstsRepositories</c>.
/// </summary>
public interface IConnectionProvider
{
    /// <summary>
    /// The connection string configured under the given name.
    /// </summary>
    string GetConnectionString(string connectionName);

    /// <summary>
    /// A new, opened connection for the given name; the caller disposes it.
    /// </summary>
    IDbConnection GetConnection(string connectionName);

    /// <summary>
    /// A new, opened connection for the given name whose connection string the factory builds from
    /// the configuration (for a database derived from another connection string).
    /// </summary>
    IDbConnection GetConnection(string connectionName, Func<IConfiguration, string> connectionStringFactory);

    /// <summary>
    /// Opens a new connection asynchronously; a null factory reads the string stored under the name.
    /// </summary>
    Task<NpgsqlConnection> GetConnectionAsync(string connectionName, Func<IConfiguration, string> connectionStringFactory, CancellationToken cancellationToken);
}
