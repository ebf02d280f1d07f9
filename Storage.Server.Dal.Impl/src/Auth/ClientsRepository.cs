/*
 * Stores and reads client registrations and one-time authorization codes in SQL Server tables
 * through Dapper, opening a fresh connection from the base class for each call. Codes are saved
 * once, looked up by their value and deleted by their value. Clients are looked up by ClientId,
 * and a newly inserted client gets its database identity written back onto the passed object.
 */
using Dapper;
using Storage.Server.Dal.Auth;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class ClientsRepository :RepositoryBase,IClientsRepository
{
    /// <summary>
    /// This is a shared column list with no WHERE clause; callers append their own filter.
    /// </summary>
    private readonly string _select = @"SELECT a.[Id]
								  ,a.[Name]
								  ,a.[ClientId]
								  ,a.[ClientSecret]
								  ,a.[ValidRedirectUris]
								  ,a.[ApplicationKey]
								  ,a.[Timestamp]
							  FROM [dbo].[AuthClients] a with(nolock)";

    private readonly string _selectCode = @"SELECT ac.[Id]
								  ,ac.[Code]
								  ,ac.[ClientId]
								  ,ac.[UserId]
								  ,ac.[Timestamp]
							  FROM [dbo].[AuthorizationCode] ac with(nolock)";

    public ClientsRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {

    }

    /// <summary>
    /// Returns the first row whose ClientId matches, or null when none exists.
    /// </summary>
    public AuthClient? GetByClientId(string clientId)
    {
        var query = _select + " WHERE a.[ClientId] = @clientId";
        using (var db = GetConnection())
        {
            return db.Query<AuthClient>(query, new { clientId }).FirstOrDefault();
        }
    }

    public void SaveCode(AuthorizationCode code)
    {
        ArgumentNullException.ThrowIfNull(code, nameof(code));
        // Because of the NOT EXISTS guard, saving a code that is already stored does nothing and
        // adds no second row. The timestamp comes from the database clock in UTC, so
        // code.Timestamp is not used.
        var query = "INSERT INTO [dbo].[AuthorizationCode]([Code],[ClientId],[UserId],[Timestamp]) SELECT @code,@clientId,@userId,GETUTCDATE() WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[AuthorizationCode] with(nolock) WHERE [Code] = @code) ";
        using (var db = GetConnection())
        {
            db.Query<AuthorizationCode>(query,new { code=code.Code, clientId=code.ClientId,userId=code.UserId });
        }
    }

    public AuthorizationCode? GetCode(string code)
    {
        var query = _selectCode + " WHERE ac.[Code] = @code";
        using (var db = GetConnection())
        {
            return db.Query<AuthorizationCode>(query, new { code }).FirstOrDefault();
        }
    }

    public AuthClient AddClient(AuthClient client)
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));

        // The redirect URI column is filled from ValidRedirectUrisJson. SELECT @@Identity returns
        // the identity just generated in this session, and First() reads it.
        var query = @"INSERT INTO [dbo].[AuthClients]
           ([Name]
           ,[ClientId]
           ,[ClientSecret]
           ,[ValidRedirectUris]
           ,[ApplicationKey])
     VALUES(@name, @clientId, @clientSecret, @redirectUrl, @applicationKey);
			SELECT @@Identity";

        using (var db = GetConnection())
        {
            client.Id = db.Query<long>(query, new
            {
                name = client.Name,
                clientId = client.ClientId,
                clientSecret = client.ClientSecret,
                redirectUrl = client.ValidRedirectUrisJson,
                applicationKey = client.ApplicationKey
            }).First();
        }

        return client;
    }

    /// <summary>
    /// Removes every row with this code; an unknown code deletes nothing and raises no error.
    /// </summary>
    public void DeleteCode(string code)
    {
        var query = "DELETE FROM [dbo].[AuthorizationCode] WHERE [Code]=@code";
        using (var db = GetConnection())
        {
            db.Query(query, new { code });
        }
    }
}
