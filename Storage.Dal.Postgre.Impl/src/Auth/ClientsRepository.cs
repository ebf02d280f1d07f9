/*
 * Stores authorization clients in AuthClients and one-time authorization codes in
 * AuthorizationCode, and assigns each user a Uid in Users. Most methods open their own connection
 * through GetConnection. UpsertByClientId chains a lookup by ClientId into either UpdateClientById
 * or AddClient, and each of those steps opens its own connection. Client secrets pass through
 * ToStored before every write, so the raw value given by the caller is not what lands in the
 * table. Codes are saved once, then read and deleted by their value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Auth;

public class ClientsRepository : RepositoryBase, IClientsRepository
{
	/// <summary>
	/// Every client read below selects these same twelve columns, so a column added to the table
	/// has to be added to each read. RedirectUrl is written by AddClient but is not among them, so
	/// clients that are read back never carry it.
	/// </summary>
	private const string Select = "SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\",a.\"ClientType\",a.\"AllowPasswordGrant\",a.\"RequirePkce\",a.\"AllowedRoleIdsJson\",a.\"AllowedScopes\" FROM public.\"AuthClients\" a ";

	private const string SelectCode = "SELECT ac.\"Id\",ac.\"Code\",ac.\"ClientId\",ac.\"UserId\",ac.\"RedirectUri\",ac.\"CodeChallenge\",ac.\"CodeChallengeMethod\",ac.\"Scope\",ac.\"Nonce\",ac.\"Timestamp\" FROM public.\"AuthorizationCode\" ac";

	public ClientsRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// LIMIT 1 has no ORDER BY, and null is returned when no client has this ClientId.
	/// </summary>
	public AuthClient? GetByClientId(string clientId)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QueryFirstOrDefault<AuthClient>("SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\",a.\"ClientType\",a.\"AllowPasswordGrant\",a.\"RequirePkce\",a.\"AllowedRoleIdsJson\",a.\"AllowedScopes\" FROM public.\"AuthClients\" a  WHERE a.\"ClientId\" = :clientId LIMIT 1", new
			{
				clientId
			});
		}
	}

	/// <summary>
	/// Returns clients newest Id first, materialized into a list before the connection is disposed.
	/// </summary>
	public IReadOnlyList<AuthClient> GetAll()
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.Query<AuthClient>("SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\",a.\"ClientType\",a.\"AllowPasswordGrant\",a.\"RequirePkce\",a.\"AllowedRoleIdsJson\",a.\"AllowedScopes\" FROM public.\"AuthClients\" a  ORDER BY a.\"Id\" DESC").ToList();
		}
	}

	public AuthClient? GetById(long id)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QueryFirstOrDefault<AuthClient>("SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\",a.\"ClientType\",a.\"AllowPasswordGrant\",a.\"RequirePkce\",a.\"AllowedRoleIdsJson\",a.\"AllowedScopes\" FROM public.\"AuthClients\" a  WHERE a.\"Id\" = :id LIMIT 1", new
			{
				id
			});
		}
	}

	/// <summary>
	/// Deleting an id that does not exist affects no rows and raises no error.
	/// </summary>
	public void Delete(long id)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.Execute("DELETE FROM public.\"AuthClients\" WHERE \"Id\" = :id;", new
			{
				id
			});
		}
	}

	/// <summary>
	/// An existing row found by ClientId is updated by its Id; otherwise a new row is inserted. For
	/// example, if the stored row has Id 5 and key "abc" and the incoming client has an empty key,
	/// the update uses Id 5 and keeps "abc". A new client without a key gets a Guid in "N" format,
	/// which is 32 hex digits without hyphens.
	/// </summary>
	public AuthClient UpsertByClientId(AuthClient client)
	{
		ArgumentNullException.ThrowIfNull(client, "client");
		AuthClient authClient = GetByClientId(client.ClientId);
		if (authClient != null)
		{
			client.Id = authClient.Id;
			client.ApplicationKey = (string.IsNullOrEmpty(client.ApplicationKey) ? authClient.ApplicationKey : client.ApplicationKey);
			return UpdateClientById(client);
		}
		if (string.IsNullOrEmpty(client.ApplicationKey))
		{
			client.ApplicationKey = Guid.NewGuid().ToString("N");
		}
		return AddClient(client);
	}

	/// <summary>
	/// Only Name, ClientId, ClientSecret and ValidRedirectUrisJson change. The argument is returned
	/// as given rather than re-read, so its Id, Timestamp and other fields are whatever the caller
	/// set. No error is raised when no row has the key.
	/// </summary>
	public AuthClient UpdateClientByApplicationKey(AuthClient client)
	{
		ArgumentNullException.ThrowIfNull(client, "client");
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.ExecuteScalar("UPDATE public.\"AuthClients\" SET \"Name\" = :Name, \"ClientId\" = :ClientId, \"ClientSecret\" = :ClientSecret, \"ValidRedirectUrisJson\" = :ValidRedirectUrisJson WHERE \"ApplicationKey\" = :ApplicationKey;", new
			{
				client.Name,
				client.ClientId,
				ClientSecret = client.ClientSecret.ToStored(),
				client.ValidRedirectUrisJson,
				client.ApplicationKey
			});
			return client;
		}
	}

	/// <summary>
	/// Writes every editable column by Id, with ClientType as its integer. As with the key variant,
	/// the argument comes back unchanged, and an Id with no matching row updates nothing without
	/// error.
	/// </summary>
	public AuthClient UpdateClientById(AuthClient client)
	{
		ArgumentNullException.ThrowIfNull(client, "client");
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.ExecuteScalar("UPDATE public.\"AuthClients\" SET \"Name\" = :Name, \"ClientId\" = :ClientId, \"ClientSecret\" = :ClientSecret, \"ValidRedirectUrisJson\" = :ValidRedirectUrisJson, \"ApplicationKey\" = :ApplicationKey, \"ClientType\" = :ClientType, \"AllowPasswordGrant\" = :AllowPasswordGrant, \"RequirePkce\" = :RequirePkce, \"AllowedRoleIdsJson\" = :AllowedRoleIdsJson, \"AllowedScopes\" = :AllowedScopes WHERE \"Id\" = :Id;", new
			{
				client.Id,
				client.Name,
				client.ClientId,
				ClientSecret = client.ClientSecret.ToStored(),
				client.ValidRedirectUrisJson,
				client.ApplicationKey,
				ClientType = (int)client.ClientType,
				client.AllowPasswordGrant,
				client.RequirePkce,
				client.AllowedRoleIdsJson,
				client.AllowedScopes
			});
			return client;
		}
	}

	/// <summary>
	/// The INSERT ... SELECT ... WHERE NOT EXISTS form makes saving a code that is already stored a
	/// no-op instead of adding a second row. The parameters are bound from the AuthorizationCode's
	/// properties by name.
	/// </summary>
	public void SaveCode(AuthorizationCode code)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.Execute("INSERT INTO public.\"AuthorizationCode\"(\"Code\",\"ClientId\",\"UserId\",\"RedirectUri\",\"CodeChallenge\",\"CodeChallengeMethod\",\"Scope\",\"Nonce\") SELECT :code, :clientId, :userId, :redirectUri, :codeChallenge, :codeChallengeMethod, :scope, :nonce WHERE NOT EXISTS( SELECT \"Id\" FROM public.\"AuthorizationCode\" WHERE \"Code\" = :code LIMIT 1) ", code);
		}
	}

	/// <summary>
	/// Returns null for an unknown code.
	/// </summary>
	public AuthorizationCode? GetCode(string code)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			return dbConnection.QueryFirstOrDefault<AuthorizationCode>("SELECT ac.\"Id\",ac.\"Code\",ac.\"ClientId\",ac.\"UserId\",ac.\"RedirectUri\",ac.\"CodeChallenge\",ac.\"CodeChallengeMethod\",ac.\"Scope\",ac.\"Nonce\",ac.\"Timestamp\" FROM public.\"AuthorizationCode\" ac WHERE ac.\"Code\" = :code LIMIT 1", new
			{
				code
			});
		}
	}

	public AuthClient AddClient(AuthClient client)
	{
		ArgumentNullException.ThrowIfNull(client, "client");
		using (IDbConnection dbConnection = GetConnection())
		{
			// The database assigns the Id through RETURNING, and it is written back into the
			// argument. A null RedirectUrl is stored as an empty string. Timestamp stays unset on
			// the returned object.
			client.Id = dbConnection.ExecuteScalar<long>("INSERT INTO public.\"AuthClients\"(\"Name\", \"ClientId\", \"ClientSecret\", \"RedirectUrl\", \"ValidRedirectUrisJson\", \"ApplicationKey\", \"ClientType\", \"AllowPasswordGrant\", \"RequirePkce\", \"AllowedRoleIdsJson\", \"AllowedScopes\") VALUES(:Name, :ClientId, :ClientSecret,:RedirectUrl, :ValidRedirectUrisJson, :ApplicationKey, :ClientType, :AllowPasswordGrant, :RequirePkce, :AllowedRoleIdsJson, :AllowedScopes) RETURNING \"Id\";", new
			{
				client.Name,
				client.ClientId,
				ClientSecret = client.ClientSecret.ToStored(),
				client.ValidRedirectUrisJson,
				RedirectUrl = (client.RedirectUrl ?? string.Empty),
				client.ApplicationKey,
				ClientType = (int)client.ClientType,
				client.AllowPasswordGrant,
				client.RequirePkce,
				client.AllowedRoleIdsJson,
				client.AllowedScopes
			});
			return client;
		}
	}

	/// <summary>
	/// Removes every row holding this code value; an unknown code affects nothing.
	/// </summary>
	public void DeleteCode(string code)
	{
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.Execute("DELETE FROM public.\"AuthorizationCode\" WHERE \"Code\"=:code", new
			{
				code
			});
		}
	}

	public AuthClient? GetByApplicationKey(string key)
	{
		using IDbConnection cnn = GetConnection();
		// There is no LIMIT, so all matching rows are read and the first is taken, with no ORDER
		// BY deciding which one.
		return cnn.Query<AuthClient>("SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\",a.\"ClientType\",a.\"AllowPasswordGrant\",a.\"RequirePkce\",a.\"AllowedRoleIdsJson\",a.\"AllowedScopes\" FROM public.\"AuthClients\" a  WHERE a.\"ApplicationKey\" = :key", new { key }, commandType: CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// Reads the user's Uid and returns it if set. Otherwise it tries to set a new Guid and reads
	/// the value again on the same connection.
	/// </summary>
	public Guid? GetOrCreateUserUid(long userId)
	{
		using IDbConnection dbConnection = GetConnection();
		Guid? guid = dbConnection.QueryFirstOrDefault<Guid?>("SELECT \"Uid\" FROM public.\"Users\" WHERE \"Id\" = :userId;", new
		{
			userId
		});
		if (guid.HasValue)
		{
			return guid;
		}
		// The IS NULL guard keeps a Uid that another caller set between the first read and this
		// update; the re-read then returns that value instead of newUid. When no user has userId,
		// no row is updated and null is returned.
		dbConnection.Execute("UPDATE public.\"Users\" SET \"Uid\" = :newUid WHERE \"Id\" = :userId AND \"Uid\" IS NULL;", new
		{
			userId,
			newUid = Guid.NewGuid()
		});
		return dbConnection.QueryFirstOrDefault<Guid?>("SELECT \"Uid\" FROM public.\"Users\" WHERE \"Id\" = :userId;", new
		{
			userId
		});
	}
}
