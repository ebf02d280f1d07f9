using Microsoft.Extensions.Configuration;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Dal;

namespace Storage.Server.Tests.Dal;

/// <summary>The connection provider of the PostgreSQL repositories, on the database that scripts/db-setup.sh prepares.</summary>
public static class Database
{
    private const string ConnectionString = "Host=localhost;Port=5432;Database=storage;Username=storage;Password=storage";

    public static IConnectionProvider Provider { get; } = new ConnectionProvider(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:" + ConstsRepositories.StorageServerConnection] = ConnectionString,
            ["ConnectionStrings:" + ConstsRepositories.StorageServerUserActions] = ConnectionString,
        })
        .Build());
}
