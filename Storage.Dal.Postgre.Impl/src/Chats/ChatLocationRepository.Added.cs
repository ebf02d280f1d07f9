using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Chats;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// The members of IChatLocationRepository over public."ChatContactLocations" (one row links a chat
/// contact to a location id).
/// </summary>
public sealed partial class ChatLocationRepository : RepositoryBase
{
    private const string Select = @"SELECT ""Id"", ""LocationId"", ""ContactId"" FROM public.""ChatContactLocations"" ";

    public ChatLocationRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Locations of one contact.
    /// </summary>
    public List<ChatContactLocation> Get(long contactId)
    {
        using IDbConnection connection = GetConnection();
        return connection.Query<ChatContactLocation>(Select + @"WHERE ""ContactId"" = :contactId ORDER BY ""Id""", new { contactId }).ToList();
    }

    /// <summary>
    /// Inserts rows with Id 0 and updates the rest, writing the new Id back into each inserted item.
    /// The same list instance is returned.
    /// </summary>
    public List<ChatContactLocation> Save(List<ChatContactLocation> items)
    {
        if (items == null || items.Count == 0)
        {
            return items;
        }

        using IDbConnection connection = GetConnection();
        using IDbTransaction transaction = connection.BeginTransaction();
        foreach (ChatContactLocation item in items)
        {
            if (item.Id == 0)
            {
                item.Id = connection.ExecuteScalar<long>(
                    @"INSERT INTO public.""ChatContactLocations"" (""LocationId"", ""ContactId"") VALUES (:LocationId, :ContactId) RETURNING ""Id""",
                    item, transaction);
            }
            else
            {
                connection.Execute(
                    @"UPDATE public.""ChatContactLocations"" SET ""LocationId"" = :LocationId, ""ContactId"" = :ContactId WHERE ""Id"" = :Id",
                    item, transaction);
            }
        }

        transaction.Commit();
        return items;
    }

    /// <summary>
    /// Every contact link to any of the given location ids.
    /// </summary>
    public List<ChatContactLocation> GetLocationIds(List<long> ids)
    {
        if (ids == null || ids.Count == 0)
        {
            return new List<ChatContactLocation>();
        }

        using IDbConnection connection = GetConnection();
        return connection.Query<ChatContactLocation>(Select + @"WHERE ""LocationId"" = ANY(:ids) ORDER BY ""Id""", new { ids = ids.ToArray() }).ToList();
    }
}
