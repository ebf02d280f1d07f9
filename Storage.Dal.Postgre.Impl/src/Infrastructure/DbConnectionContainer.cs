using System.Data;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// A named connection held by a session; disposing it disposes the connection.
/// </summary>
internal sealed class DbConnectionContainer : IDbConnectionContainer
{
    public DbConnectionContainer(string connectionName, IDbConnection connection)
    {
        ConnectionName = connectionName;
        Connection = connection;
    }

    public string ConnectionName { get; }

    public IDbConnection Connection { get; }

    public void Dispose()
    {
        Connection.Dispose();
    }
}
