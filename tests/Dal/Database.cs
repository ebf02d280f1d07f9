using Dapper;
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

    /// <summary>
    /// Customer 1, whom the tests' users belong to: a fresh database has no customer, and the first test to make one
    /// would otherwise take id 1. The identity then goes on after it.
    /// </summary>
    static Database()
    {
        using var connection = Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        connection.Execute(
            @"INSERT INTO public.""Customers"" (""Id"", ""Title"", ""Company"", ""Status"", ""Uid"")
              VALUES (1, 'Tests', 'Tests', 1, gen_random_uuid()) ON CONFLICT (""Id"") DO NOTHING;
              SELECT setval(pg_get_serial_sequence('public.""Customers""', 'Id'), (SELECT max(""Id"") FROM public.""Customers""));");
    }
}
