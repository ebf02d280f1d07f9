/*
 * Reads and writes rows of the AuthConfigurations table through Dapper, taking a connection from
 * GetConnection for each call and disposing it when the call ends. The Type enum is always stored
 * as its integer value. GetActiveByType and DeactivateAllExcept work as a pair: once every other
 * row of a type has been cleared, the lookup can only return the kept row, and only if that row is
 * itself active. Insert and Update read the stored row back, so callers get the Id and Timestamp
 * set by the database.
 */
using System;
using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Dal.Postgre.Impl.Auth;

public sealed class AuthConfigurationRepository : RepositoryBase, IAuthConfigurationRepository
{
	public AuthConfigurationRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// When several active rows share a type, ORDER BY Id DESC LIMIT 1 picks the newest. For
	/// example, active Ids 3 and 7 give 7. Returns null when no row of the type is active.
	/// </summary>
	public AuthConfiguration? GetActiveByType(AuthConfigurationType type)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QueryFirstOrDefault<AuthConfiguration>("SELECT \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\" FROM public.\"AuthConfigurations\" WHERE \"Type\" = :Type AND \"IsActive\" = true ORDER BY \"Id\" DESC LIMIT 1", new
			{
				Type = (int)type
			});
		}
	}

	/// <summary>
	/// Id and Timestamp are not sent. The RETURNING clause fills them in from the database, and the
	/// result is a new object built from the stored row rather than the argument.
	/// </summary>
	public AuthConfiguration Insert(AuthConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration, "configuration");
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QuerySingle<AuthConfiguration>("INSERT INTO public.\"AuthConfigurations\" (\"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\") VALUES (:Type, :Json, :Pfx, :PfxPassword, :IsActive) RETURNING \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\"", new
			{
				Type = (int)configuration.Type,
				configuration.Json,
				configuration.Pfx,
				configuration.PfxPassword,
				configuration.IsActive
			});
		}
	}

	/// <summary>
	/// Type is not in the SET list, so a row cannot change type here. QuerySingle throws when no
	/// row has the given Id.
	/// </summary>
	public AuthConfiguration Update(AuthConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration, "configuration");
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QuerySingle<AuthConfiguration>("UPDATE public.\"AuthConfigurations\" SET \"Json\" = :Json, \"Pfx\" = :Pfx, \"PfxPassword\" = :PfxPassword, \"IsActive\" = :IsActive WHERE \"Id\" = :Id RETURNING \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\"", new
			{
				configuration.Id,
				configuration.Json,
				configuration.Pfx,
				configuration.PfxPassword,
				configuration.IsActive
			});
		}
	}

	/// <summary>
	/// Only clears flags: it does not make the activeId row active, so that row keeps whatever
	/// IsActive value it had. Rows of other types are untouched.
	/// </summary>
	public void DeactivateAllExcept(AuthConfigurationType type, long activeId)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.Execute("UPDATE public.\"AuthConfigurations\" SET \"IsActive\" = false WHERE \"Type\" = :Type AND \"Id\" <> :Id", new
			{
				Type = (int)type,
				Id = activeId
			});
		}
	}

	private static class Sql
	{
		internal const string SelectActive = "SELECT \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\" FROM public.\"AuthConfigurations\" WHERE \"Type\" = :Type AND \"IsActive\" = true ORDER BY \"Id\" DESC LIMIT 1";

		internal const string Insert = "INSERT INTO public.\"AuthConfigurations\" (\"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\") VALUES (:Type, :Json, :Pfx, :PfxPassword, :IsActive) RETURNING \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\"";

		internal const string Update = "UPDATE public.\"AuthConfigurations\" SET \"Json\" = :Json, \"Pfx\" = :Pfx, \"PfxPassword\" = :PfxPassword, \"IsActive\" = :IsActive WHERE \"Id\" = :Id RETURNING \"Id\", \"Type\", \"Json\", \"Pfx\", \"PfxPassword\", \"IsActive\", \"Timestamp\"";

		internal const string Deactivate = "UPDATE public.\"AuthConfigurations\" SET \"IsActive\" = false WHERE \"Type\" = :Type AND \"Id\" <> :Id";
	}
}
