/*
 * Persists shared links in the PostgreSQL "SharedLinks" table through Dapper, with an optional
 * "SharedLinksExtended" row per link that holds an enabled flag and a last access date. Save
 * fingerprints a link's settings with a SHA-1 hash, so saving the same settings again reuses the
 * stored, enabled, unexpired link instead of inserting a second row. The single-link reads skip
 * disabled links and pass what they find through CheckLink. CheckLink deletes an expired link by
 * its Uid and makes the read return null, so reads can also write. Each method opens and disposes
 * its own connection from the base class.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class LinkItemRepository : RepositoryBase, ILinkItemRepository
{
    private const string Select = "SELECT doc.\"Id\",doc.\"Uid\",doc.\"Hash\",doc.\"EntityId\",doc.\"LifeTime\",doc.\"Timestamp\",doc.\"UserId\",doc.\"AccessType\",doc.\"EntityType\",doc.\"ExpirationDate\",doc.\"Password\",doc.\"UrlType\" FROM public.\"SharedLinks\" AS doc ";
    /// <summary>
    /// Same columns as Select, but left-joined to the extended table so queries can filter on
    /// sle."IsEnabled". A link with no extended row comes back with a NULL flag, which the queries
    /// below treat as enabled.
    /// </summary>
    private const string SelectWithEnabled = "SELECT doc.\"Id\",doc.\"Uid\",doc.\"Hash\",doc.\"EntityId\",doc.\"LifeTime\",doc.\"Timestamp\",doc.\"UserId\",doc.\"AccessType\",doc.\"EntityType\",doc.\"ExpirationDate\",doc.\"Password\",doc.\"UrlType\" FROM public.\"SharedLinks\" AS doc LEFT JOIN public.\"SharedLinksExtended\" sle ON sle.\"SharedLinkId\" = doc.\"Id\" ";

    public LinkItemRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Removes every link row with the given hash, whatever its owner or expiry.
    /// </summary>
    public void DeleteByHash(string hash)
    {
        using var connection = GetConnection();
        var queryParams = new List<string>();
        queryParams.Add("\"Hash\" = :hash");
        var sql = "DELETE FROM public.\"SharedLinks\" " + SqlHelper.GetWhere(queryParams, " AND ");

        connection.Execute(sql, new
        {
            hash = hash,
        });
    }

    /// <summary>
    /// Inserts a new link or updates an existing one, and returns the same instance with Id and Uid
    /// filled in. An item with Id 0 or less whose hash matches a stored, enabled, unexpired link
    /// takes that link's Id, so it follows the update path instead of creating a duplicate row.
    /// </summary>
    public LinkItem Save(LinkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var hash = GetHash(item);

        // The hash lookup is skipped for items that already carry an Id. GetLinkByHash may itself
        // delete the matched link if it has expired, and then returns null, so the item is
        // inserted as new.
        var existingByHash = item.Id > 0 ? null : GetLinkByHash(hash);

        using var connection = GetConnection();

        var uid = item.GetKey();

        // A caller-supplied Uid is kept unless a matching link exists, in which case the stored
        // Uid wins. With no Uid, the key from GetKey is used for the insert.
        if (!string.IsNullOrEmpty(item.Uid))
        {
            if (existingByHash != null)
            {
                // Do not change external link.
                item.Uid = existingByHash.Uid;
            }

            uid = item.Uid;
        }
        else
        {
            item.Uid = uid;
        }

        if (existingByHash != null)
        {
            existingByHash.Version = item.Version;
            item.Id = existingByHash.Id;
        }

        // Blank or whitespace-only passwords are stored as NULL, while GetHash, run earlier, uses
        // item.Password unchanged.
        var passwordToSave = string.IsNullOrWhiteSpace(item.Password) ? null : item.Password;

        var parameters = new
        {
            Id = item.Id,
            Uid = uid,
            Hash = hash,

            EntityId = item.EntityId,
            LifeTime = (int)item.LifeTime,
            AccessType = (int)item.AccessType,
            EntityType = (int)item.EntityType,
            UrlType = (int)item.UrlType,
            UserId = item.UserId,
            ExpirationDate = item.ExpirationDate,
            Password = passwordToSave
        };

        if (item.Id > 0)
        {
            // The update rewrites only access type, expiration, password, URL type and hash.
            // EntityId, LifeTime, UserId, Uid and Timestamp keep their stored values.
            connection.ExecuteScalar<long>("UPDATE public.\"SharedLinks\" SET \"AccessType\"=:AccessType,\"ExpirationDate\"=:ExpirationDate,\"Password\"=:Password,\"UrlType\"=:UrlType, \"Hash\"=:hash  WHERE \"Id\"=:Id;", parameters);
        }
        else
        {
            // Timestamp is set by the database in UTC, which is what CheckLink compares against
            // DateTime.UtcNow. The generated Id and Uid are read back through RETURNING.
            var identity = connection.QuerySingle<LinkIdentity>("INSERT INTO public.\"SharedLinks\" (\"Uid\",\"Hash\" ,\"EntityId\",\"LifeTime\",\"UserId\",\"AccessType\",\"EntityType\",\"Timestamp\",\"ExpirationDate\",\"Password\",\"UrlType\") VALUES (:Uid,:Hash,:EntityId,:LifeTime,:UserId,:AccessType,:EntityType,timezone('utc', now()),:ExpirationDate,:Password,:UrlType) RETURNING \"Id\",\"Uid\";", parameters);

            item.Id = identity.Id;
            item.Uid = identity.Uid;

            // A newly inserted link gets an extended row marked enabled, so the reads that filter
            // on IsEnabled see it. ON CONFLICT DO NOTHING leaves any existing row for that Id as
            // it is.
            connection.Execute("INSERT INTO public.\"SharedLinksExtended\" (\"SharedLinkId\", \"IsEnabled\") VALUES (:id, true) ON CONFLICT DO NOTHING",
                new { id = item.Id });
        }

        return item;
    }

    /// <summary>
    /// Receives the Id and Uid columns returned by the insert.
    /// </summary>
    private sealed class LinkIdentity
    {
        public long Id { get; set; }
        public string Uid { get; set; }
    }

    /// <summary>
    /// Fingerprint of the settings that make two links equivalent: EntityId, LifeTime, EntityType,
    /// Password, ExpirationDate and AccessType, joined with underscores; UrlType and UserId are not
    /// part of it. A null password or expiration becomes an empty segment. For example, EntityId 42
    /// with a Week lifetime and no password or expiration gives input of the form
    /// "42_Week_&lt;type&gt;___&lt;access&gt;".
    /// </summary>
    private static string GetHash(LinkItem item)
    {
        return StringHelper.GetSha1Hash($"{item.EntityId}_{item.LifeTime}_{item.EntityType}_{item.Password}_{item.ExpirationDate}_{item.AccessType}");
    }

    /// <summary>
    /// Returns true when the link has expired, and in that case deletes it by Uid with no owner
    /// filter. An ExpirationDate that has passed wins over LifeTime. Otherwise LifeTime is measured
    /// from Timestamp: an Hour link stamped 10:00 UTC expires once UtcNow passes 11:00. Lifetime
    /// values not listed in the switch never expire here.
    /// </summary>
    private bool CheckLink(LinkItem item)
    {
        var uid = item.Uid;
        var expired = false;

        if (item.ExpirationDate.HasValue && item.ExpirationDate.Value <= DateTime.UtcNow)
        {
            expired = true;
        }
        else
        {
            switch (item.LifeTime)
            {
                // Permanent never expires by lifetime; NearDelete is treated as expired as soon as it is read.
                case LinkLifeTimeType.Permanent:
                    break;
                case LinkLifeTimeType.NearDelete:
                    expired = true;
                    break;
                case LinkLifeTimeType.Week:
                    if (item.Timestamp.AddDays(7) < DateTime.UtcNow)
                    {
                        expired = true;
                    }
                    break;
                case LinkLifeTimeType.Day:
                    if (item.Timestamp.AddDays(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }
                    break;
                case LinkLifeTimeType.Year:
                    if (item.Timestamp.AddYears(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }
                    break;
                case LinkLifeTimeType.Month:
                    if (item.Timestamp.AddMonths(1) < DateTime.UtcNow)
                    {
                        expired = true;
                    }
                    break;
                case LinkLifeTimeType.Hour:
                    if (item.Timestamp.AddHours(1) < DateTime.UtcNow)

                    {
                        expired = true;
                    }

                    break;
                case LinkLifeTimeType.Minute:
                    // The Minute lifetime allows five minutes after Timestamp.
                    if (item.Timestamp.AddMinutes(5) < DateTime.UtcNow)
                    {
                        expired = true;
                    }

                    break;
            }
        }

        if (expired)
            DeleteLink(uid);

        return expired;
    }

    /// <summary>
    /// Deletes the links for the given entity ids of one entity type, optionally only those with
    /// one lifetime. With no ids it returns without touching the database.
    /// </summary>
    public void DeleteLink(long[] ids, EntityTypes type, LinkLifeTimeType? lifeTime = null)
    {
        if (!ids.FastAny())
            return;

        var queryParams = new List<string>();
        queryParams.Add("\"EntityId\" IN (" + string.Join(",", ids) + ")");
        queryParams.Add("\"EntityType\"=:type");

        if (lifeTime != null)
        {
            queryParams.Add("\"LifeTime\"=:lifeTime");
        }

        var sql = "DELETE FROM public.\"SharedLinks\" " + SqlHelper.GetWhere(queryParams, " AND ");

        using var connection = GetConnection();

        connection.Execute(sql,
            new
            {
                type,
                lifeTime
            });
    }

    /// <summary>
    /// Deletes a single link by primary key. The id is written into the SQL text, so no parameters
    /// are passed.
    /// </summary>
    public void Delete(long id)
    {
        using var connection = GetConnection();

        var queryParams = new List<string>();
        queryParams.Add($"\"Id\"={id}");
        var sql = "DELETE FROM public.\"SharedLinks\" " + SqlHelper.GetWhere(queryParams, " AND ");

        connection.Execute(sql, null);
    }

    /// <summary>
    /// Deletes by Uid. When a user is given, only a link owned by that user's Id is removed;
    /// otherwise any link with that Uid is removed.
    /// </summary>
    public void DeleteLink(string uid, Server.Contracts.Models.User user = null)
    {
        using var connection = GetConnection();

        var queryParams = new List<string>();
        queryParams.Add("\"Uid\" = :uid");

        if (user != null)
            queryParams.Add("\"UserId\" = :userId");

        var sql = "DELETE FROM public.\"SharedLinks\" " + SqlHelper.GetWhere(queryParams, " AND ");

        connection.Execute(sql,
            new
            {
                uid,
                userId = user?.Id
            });
    }

    /// <summary>
    /// Returns the distinct subset of entityIds that have user access rights, role access rights,
    /// or a shared link whose LifeTime column is 10. UNION removes duplicates across the three
    /// sources, and no ids means an empty list with no query.
    /// </summary>
    public List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType)
    {
        if (!entityIds.FastAny())
            return new List<long>(0);

        var ids = string.Join(",", entityIds);

        string sql = "SELECT Distinct ua.\"EntityId\" FROM public.\"UserAccessRights\" AS ua" +
                     "    WHERE ua.\"EntityId\" IN (" + ids + ") AND ua.\"EntityType\"=:type" +
                     "  UNION " +
                     "SELECT Distinct ra.\"EntityId\" FROM public.\"RoleAccessRights\" AS ra" +
                     "    WHERE ra.\"EntityId\"  IN (" + ids + ") AND ra.\"EntityType\"=:type" +
                     "  UNION " +
                     "SELECT Distinct sl.\"EntityId\" FROM public.\"SharedLinks\" AS sl" +
                     "    WHERE  sl.\"EntityId\"  IN (" + ids + ") AND sl.\"EntityType\"=:type AND sl.\"LifeTime\" IN(10)";

        using var connection = GetConnection();

        return connection.Query<long>(sql,
            new { type = entityType }).
            ToList();
    }

    /// <summary>
    /// Same union as the overload above, except that the user access rights branch counts only rows
    /// for userId. The role rights and shared link branches are not filtered by user.
    /// </summary>
    public List<long> GetSharedEntities(List<long> entityIds, EntityTypes entityType, long userId)
    {
        if (!entityIds.FastAny())
            return new List<long>(0);

        var ids = string.Join(",", entityIds);

        var sql = "SELECT Distinct ua.\"EntityId\" FROM public.\"UserAccessRights\" AS ua" +
                  "    WHERE ua.\"UserId\"=:userId AND ua.\"EntityType\"=:type and ua.\"EntityId\" IN (" + ids + ")" +
                  "  UNION " +
                  "SELECT Distinct ra.\"EntityId\" FROM public.\"RoleAccessRights\" AS ra" +
                  "    WHERE  ra.\"EntityType\"=:type and ra.\"EntityId\"  IN (" + ids + ")" +
                  "  UNION " +
                  "SELECT Distinct sl.\"EntityId\" FROM public.\"SharedLinks\" AS sl" +
                  "    WHERE  sl.\"EntityType\"=:type and sl.\"EntityId\"  IN (" + ids + ") AND sl.\"LifeTime\" IN(10)";


        using var connection = GetConnection();


        return connection.Query<long>(sql,
                new
                {
                    type = entityType,
                    userId
                }
            ).ToList();
    }
    /// <summary>
    /// Returns the oldest enabled link with this hash, or null. If that oldest link has expired, it
    /// is deleted and null is returned without looking at newer matches.
    /// </summary>
    public LinkItem GetLinkByHash(string hash)
    {
        var sql = $"{SelectWithEnabled} WHERE \"Hash\"=:hash AND (sle.\"IsEnabled\" IS NULL OR sle.\"IsEnabled\" = true) ORDER BY doc.\"Id\"  LIMIT 1;";

        using var connection = GetConnection();

        var link = connection.QueryFirstOrDefault<LinkItem>(sql, new { hash = hash });

        if (link == null)
            return null;

        if (CheckLink(link))
            return null;

        return link;
    }

    /// <summary>
    /// Looks up an enabled link by Uid. With an access type, GetRightsCondition supplies the
    /// comparison placed between the AccessType column and the numeric access type. An expired
    /// match is deleted and reported as null.
    /// </summary>
    public LinkItem GetLink(string uid, AccessType? accessType = null)
    {
        var queryParams = new List<string>();
        queryParams.Add("\"Uid\"=:uid");
        queryParams.Add("(sle.\"IsEnabled\" IS NULL OR sle.\"IsEnabled\" = true)");

        if (accessType != null)
            queryParams.Add($"\"AccessType\"{accessType.Value.GetRightsCondition()}{(int)accessType}");

        var sql = $"{SelectWithEnabled} " + SqlHelper.GetWhere(queryParams, " AND ") + " LIMIT 1;";

        using var connection = GetConnection();
        var link = connection.QueryFirstOrDefault<LinkItem>(sql, new { uid });


        if (link == null)
            return null;

        if (CheckLink(link))
            return null;

        return link;
    }

    /// <summary>
    /// Same as the Uid lookup, but by primary key.
    /// </summary>
    public LinkItem GetLink(long id)
    {
        var sql = $"{SelectWithEnabled} WHERE doc.\"Id\"=:id AND (sle.\"IsEnabled\" IS NULL OR sle.\"IsEnabled\" = true) LIMIT 1;";

        using var connection = GetConnection();
        var link = connection.QueryFirstOrDefault<LinkItem>(sql, new { id });


        if (link == null)
            return null;

        if (CheckLink(link))
            return null;

        return link;
    }

    /// <summary>
    /// Lists all links of a user, optionally of one entity type, straight from the table: disabled
    /// and expired links are included and nothing is deleted.
    /// </summary>
    public List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null)
    {
        var queryParams = new List<string>();
        queryParams.Add("\"UserId\"=:UserId");

        if (entityType != null)
            queryParams.Add("\"EntityType\"=:entityType");

        var sql = $" {Select} {SqlHelper.GetWhere(queryParams, " AND ")};";


        using var connection = GetConnection();
        return connection.Query<LinkItem>(sql,
                new
                {
                    userId,
                    entityType = (int?)entityType
                })
            .ToList();
    }

    /// <summary>
    /// Lists links for the given entities of one type, optionally narrowed to one owner and to a
    /// set of lifetimes; an empty lifetime list means any lifetime. Disabled links are not filtered
    /// out.
    /// </summary>
    public List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes)
    {
        if (!ids.FastAny())
            return new List<LinkItem>(0);

        var queryParams = new List<string>();

        if (userId != null)
            queryParams.Add("\"UserId\"=:UserId");

        queryParams.Add("\"EntityType\"=:entityType");
        queryParams.Add("\"EntityId\" IN (" + string.Join(",", ids) + ")");

        if (lifeTimes.FastAny())
        {
            queryParams.Add("\"LifeTime\" IN (" + string.Join(",", lifeTimes.Select(x => (int)x)) + ")");
        }

        var sql = $" {Select} {SqlHelper.GetWhere(queryParams, " AND ")} ;";

        using var connection = GetConnection();

        List<LinkItem> items = connection.Query<LinkItem>(sql,
                new
                {
                    userId,
                    entityType = (int)entityType
                })
            .ToList();

        var values = new List<LinkItem>();

        // Each expired link is deleted through CheckLink as it is met and left out of the result,
        // so the returned list holds only unexpired links.
        foreach (var item in items)
        {
            var expired = CheckLink(item);

            if (expired)
                continue;

            values.Add(item);
        }

        return values;
    }

    /// <summary>
    /// Upserts the extended row: creates it with the current database time if the link has none,
    /// and otherwise overwrites LastAccessDate.
    /// </summary>
    public void UpdateLastAccessDate(long id)
    {
        using var connection = GetConnection();

        connection.Execute("INSERT INTO public.\"SharedLinksExtended\" (\"SharedLinkId\", \"LastAccessDate\") VALUES (:id, NOW()) ON CONFLICT (\"SharedLinkId\") DO UPDATE SET \"LastAccessDate\" = NOW()",
            new { id });
    }
}
