using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Storage.Server.Dal.Impl;

/// <summary>
/// Base of the SQL Server repositories: holds the name of the connection string
/// (one of <see cref="ConstsRepositories"/>) and opens connections on it.
/// </summary>
public abstract class RepositoryBase
{
	/// <summary>
	/// Connection strings already read, by name.
	/// </summary>
	private static readonly ConcurrentDictionary<string, string> ConnectionStrings = new();

	/// <summary>
	/// The program's configuration: appsettings.json (and appsettings.{environment}.json) beside the
	/// program, then the environment variables, as the host reads them.
	/// </summary>
	private static readonly Lazy<IConfiguration> Configuration = new(BuildConfiguration);

	/// <summary>
	/// Schema of the storage server tables.
	/// </summary>
	protected const string Schema = "dbo";

	/// <summary>
	/// Binds the repository to the connection string with this name in the ConnectionStrings section.
	/// </summary>
	/// <param name="connectionName">Name of the connection string, e.g. <see cref="ConstsRepositories.StorageServerConnection"/></param>
	protected RepositoryBase(string connectionName)
	{
		ConnectionName = connectionName;
	}

	/// <summary>
	/// Name of the connection string in the ConnectionStrings section.
	/// </summary>
	protected string ConnectionName { get; }

	/// <summary>
	/// The connection string this repository works on.
	/// </summary>
	protected string ConnectionString => ConnectionStrings.GetOrAdd(ConnectionName, ReadConnectionString);

	/// <summary>
	/// A new, not yet opened connection to SQL Server; Dapper opens it on the first command and the
	/// caller disposes it.
	/// </summary>
	protected IDbConnection GetConnection()
	{
		return new SqlConnection(ConnectionString);
	}

	private static string ReadConnectionString(string name)
	{
		var connectionString = Configuration.Value.GetConnectionString(name);
		if (string.IsNullOrEmpty(connectionString))
		{
			throw new InvalidOperationException($"Connection string '{name}' is not configured in ConnectionStrings.");
		}

		return connectionString;
	}

	private static IConfiguration BuildConfiguration()
	{
		var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
		                  ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");

		var builder = new ConfigurationBuilder()
			.SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json", optional: true);

		if (!string.IsNullOrEmpty(environment))
		{
			builder.AddJsonFile($"appsettings.{environment}.json", optional: true);
		}

		return builder.AddEnvironmentVariables().Build();
	}
}
