using Dapper;
using Storage.Server.Dal.Auth;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class ClientsRepository
{
    /// <summary>
    /// Every client, newest first.
    /// </summary>
    public IReadOnlyList<AuthClient> GetAll()
    {
        using (var db = GetConnection())
        {
            return db.Query<AuthClient>(_select + " ORDER BY a.[Id] DESC").ToList();
        }
    }

    /// <summary>
    /// The client with this Id, or null.
    /// </summary>
    public AuthClient? GetById(long id)
    {
        using (var db = GetConnection())
        {
            return db.Query<AuthClient>(_select + " WHERE a.[Id]=@id", new { id }).FirstOrDefault();
        }
    }

    /// <summary>
    /// The client with this application key, or null.
    /// </summary>
    public AuthClient? GetByApplicationKey(string key)
    {
        using (var db = GetConnection())
        {
            return db.Query<AuthClient>(_select + " WHERE a.[ApplicationKey]=@key", new { key }).FirstOrDefault();
        }
    }

    /// <summary>
    /// Deletes the client with this Id.
    /// </summary>
    public void Delete(long id)
    {
        using (var db = GetConnection())
        {
            db.Execute("DELETE FROM [dbo].[AuthClients] WHERE [Id]=@id", new { id });
        }
    }

    /// <summary>
    /// Updates the client with the same ClientId (keeping its application key when none is given),
    /// or adds the client with a new application key when it has none.
    /// </summary>
    public AuthClient UpsertByClientId(AuthClient client)
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));

        var stored = GetByClientId(client.ClientId);
        if (stored != null)
        {
            client.Id = stored.Id;
            client.ApplicationKey = string.IsNullOrEmpty(client.ApplicationKey) ? stored.ApplicationKey : client.ApplicationKey;
            return UpdateClientById(client);
        }

        if (string.IsNullOrEmpty(client.ApplicationKey))
        {
            client.ApplicationKey = Guid.NewGuid().ToString("N");
        }

        return AddClient(client);
    }

    /// <summary>
    /// Updates name, client id, secret and redirect addresses of the client with the same
    /// application key.
    /// </summary>
    public AuthClient UpdateClientByApplicationKey(AuthClient client)
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));

        const string query = @"UPDATE [dbo].[AuthClients] SET [Name]=@name, [ClientId]=@clientId, [ClientSecret]=@clientSecret, [ValidRedirectUris]=@redirectUrl WHERE [ApplicationKey]=@applicationKey";
        using (var db = GetConnection())
        {
            db.Execute(query, new
            {
                name = client.Name,
                clientId = client.ClientId,
                clientSecret = client.ClientSecret,
                redirectUrl = client.ValidRedirectUrisJson,
                applicationKey = client.ApplicationKey
            });
        }

        return client;
    }

    /// <summary>
    /// Updates the client with the same Id.
    /// </summary>
    public AuthClient UpdateClientById(AuthClient client)
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));

        const string query = @"UPDATE [dbo].[AuthClients] SET [Name]=@name, [ClientId]=@clientId, [ClientSecret]=@clientSecret, [ValidRedirectUris]=@redirectUrl, [ApplicationKey]=@applicationKey WHERE [Id]=@id";
        using (var db = GetConnection())
        {
            db.Execute(query, new
            {
                id = client.Id,
                name = client.Name,
                clientId = client.ClientId,
                clientSecret = client.ClientSecret,
                redirectUrl = client.ValidRedirectUrisJson,
                applicationKey = client.ApplicationKey
            });
        }

        return client;
    }

    /// <summary>
    /// The user's Uid, given one first if it has none; null when no user has this Id.
    /// </summary>
    public Guid? GetOrCreateUserUid(long userId)
    {
        // "[Uid] IS NULL" keeps a Uid set at the same time by another caller, and the read after it
        // returns whichever was stored.
        const string query = @"UPDATE [dbo].[Users] SET [Uid] = @newUid WHERE [Id] = @userId AND [Uid] IS NULL;
                               SELECT [Uid] FROM [dbo].[Users] WHERE [Id] = @userId;";
        using (var db = GetConnection())
        {
            return db.QueryFirstOrDefault<Guid?>(query, new { userId, newUid = Guid.NewGuid() });
        }
    }
}
