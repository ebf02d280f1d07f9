/*
 * Keeps per-user favorites in "UserFavorites", where each row is keyed by EntityId, Type and
 * UserId. Add inserts ids one at a time and skips any already present. The Remove overloads delete
 * by id list, either for one user or for every user, and RemoveAll clears a user's favorites
 * entirely or for one type. Get and GetIds read a user's favorites, optionally limited to one
 * type.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;

namespace Storage.Dal.Postgre.Impl.Favorites;

public sealed class UserFavoriteRepository : RepositoryBase, IUserFavoriteRepository
{
    #region CTOR

    public UserFavoriteRepository(
        IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    { }
    #endregion CTOR

    #region Methods

    public void Add(long[] ids, long userId, EntityTypes type)
    {
        ArgumentNullException.ThrowIfNull(ids, nameof(ids));

        // The NOT EXISTS guard means a repeated id, whether within the array or from an earlier
        // call, leaves a single row.
        const string query =
            "INSERT INTO public.\"UserFavorites\" (\"EntityId\"\t ,\"Type\" ,\"UserId\")  " +
            "SELECT :EntityId,:Type ,:UserId   " +
            "WHERE not Exists(SELECT \"Id\" FROM public.\"UserFavorites\" uf  " +
            "WHERE uf.\"EntityId\"=:EntityId AND uf.\"Type\"=:Type AND uf.\"UserId\"=:UserId);";
        using var con = GetConnection();
        foreach (var id in ids)
        {
            con.Execute(query, new { EntityId = id, Type = type, UserId = userId });
        }
    }

    public void Remove(long[] ids, long userId, EntityTypes type)
    {
        // Returns early on an empty list, because joining no ids would produce IN(), which
        // PostgreSQL rejects.
        if (!ids.FastAny()) return;
        var idsText = string.Join(",", ids);
        // Ids are joined into the SQL text; for [4,9] the condition is "EntityId" IN(4,9).
        var query =
            "DELETE FROM public.\"UserFavorites\" WHERE \"EntityId\" IN("+idsText+") AND \"Type\"=:Type AND \"UserId\"=:UserId;";
        using var con = GetConnection();
        con.Execute(query, new { Type = type, UserId = userId });
    }

    /// <summary>
    /// With no user filter, this removes favorites of the given entities for every user.
    /// </summary>
    public void Remove(List<long> ids, EntityTypes type)
    {
        if (!ids.FastAny()) return;
        var idsText = string.Join(",", ids);
        var query =
             "DELETE FROM public.\"UserFavorites\" WHERE \"EntityId\" IN(" + idsText + ") AND \"Type\"=:Type;";
        using var con = GetConnection();
        con.Execute(query, new { Type = type });
    }

    public void RemoveAll(long userId)
    {
        const string query =
             "DELETE FROM public.\"UserFavorites\" WHERE \"UserId\"=:UserId;";
        using var con = GetConnection();
        con.Execute(query, new { UserId = userId });
    }
    public void RemoveAll(long userId, EntityTypes type)
    {
        const string query =
             "DELETE FROM public.\"UserFavorites\" WHERE \"UserId\"=:UserId AND \"Type\"=:type;";
        using var con = GetConnection();
        con.Execute(query, new { UserId = userId, type = type });
    }

    public List<UserFavorite> Get(long userId, EntityTypes type)
    {
        using var con = GetConnection();
        string query =
          @"SELECT ""Id"" ,""EntityId"" ,""Type""  ,""UserId"" ,""Timestamp""   FROM public.""UserFavorites""  where ""UserId""=:userId AND ""Type""=:type";
        return con.Query<UserFavorite>(query, new { userId = userId, type = type }).ToList();
    }

    /// <summary>
    /// Returns only the EntityId values, as an array, without the other columns.
    /// </summary>
    public ICollection<long> GetIds(long userId, EntityTypes type)
    {
        using var con = GetConnection();
        string query =
          @"SELECT ""EntityId""  FROM public.""UserFavorites""  where ""UserId""=:userId AND ""Type""=:type";
        return con.Query<long>(query, new { userId = userId, type = type }).ToArray();
    }

    public List<UserFavorite> Get(long userId)
    {
        using var con = GetConnection();
        string query =
          @"SELECT ""Id"" ,""EntityId"" ,""Type"" ,""UserId"" ,""Timestamp""  FROM public.""UserFavorites""  where ""UserId""=:userId";
        return con.Query<UserFavorite>(query, new { userId = userId }).ToList();
    }
    #endregion Methods
}
