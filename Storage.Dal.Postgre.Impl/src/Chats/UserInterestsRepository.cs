using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Interests, after the SQL Server repository (011): one row per hash of the trimmed, lower-case name.
/// </summary>
public sealed class UserInterestsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IUserInterestsRepository
{
    private const string Select = @"SELECT ""Id"", ""Name"", ""Hash"", ""Timestamp"" FROM public.""UserInterests"" ";

    /// <summary>
    /// An interest whose hash is stored already keeps its row; the item gets that row's id.
    /// </summary>
    public UserInterest Save(UserInterest item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrEmpty(item.Hash))
        {
            item.Hash = GetHash(item.Name);
        }
        using var db = GetConnection();
        item.Id = db.ExecuteScalar<long>(@"INSERT INTO public.""UserInterests"" (""Name"", ""Hash"") VALUES (:name, :hash) ON CONFLICT (""Hash"") DO NOTHING;
            SELECT ""Id"" FROM public.""UserInterests"" WHERE ""Hash"" = :hash LIMIT 1;", new { item.Hash, name = item.Name });
        return item;
    }

    private static string GetHash(string itemName) => itemName?.ToLowerInvariant()?.Trim(' ')?.GetSha1Hash();

    public List<UserInterest> Get(List<long> ids)
    {
        if (!ids.FastAny())
        {
            return new List<UserInterest>();
        }
        using var db = GetConnection();
        return db.Query<UserInterest>(Select + @"WHERE ""Id"" = ANY(:ids)", new { ids = ids.ToArray() }).ToList();
    }

    public List<UserInterest> Get(string name)
    {
        using var db = GetConnection();
        return db.Query<UserInterest>(Select + @"WHERE ""Hash"" = :hash", new { hash = GetHash(name) }).ToList();
    }

    /// <summary>
    /// At most 20 interests whose name starts with the text, or any 20 without it.
    /// </summary>
    public List<UserInterest> GetLike(string like)
    {
        var where = string.IsNullOrEmpty(like) ? string.Empty : @"WHERE ""Name"" ILIKE :like || '%' ";
        using var db = GetConnection();
        return db.Query<UserInterest>(Select + where + "LIMIT 20", new { like }).ToList();
    }
}
