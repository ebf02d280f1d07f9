/*
 * Stores and reads the links between quota records and the entities they apply to: roles,
 * directories, room members and users. Each link is keyed by entity id plus entity type, and the
 * type enum is always sent to SQL as its integer. GetList and GetListCount share GetConditions for
 * filtering, and GetList adds BuildOrderBy for sorting. Id lists are written straight into IN
 * clauses, with an early return on empty input, while scalar values go in as named parameters.
 * Every method opens its own connection from RepositoryBase and disposes it before returning.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Contracts.Helpers;
using Dapper;
using System;
using System.Collections.Concurrent;
 using Storage.Dal.Postgre.Impl;
 using Storage.Server.Contracts;
 using Storage.Server.Contracts.Models;
 using Storage.Server.Dal.UserQuotas.Entities;
 using ConstsRepositories = Storage.Server.Dal.ConstsRepositories;
 using IQuotaRelationsRepository = Storage.Server.Dal.UserQuotas.IQuotaRelationsRepository;

 namespace Storage.Dal.Postgre.Impl.UserQuotas;

public sealed class QuotaRelationsRepository : RepositoryBase, IQuotaRelationsRepository
{
    private const string DefaultSortField = "CreatedAt";
    private const string SortDirectionEvbera = "";
    private const string SortDirectionDesc = "DESC";

    /// <summary>
    /// Maps the sort names a caller may send to SQL expressions. Lookups ignore case, and only
    /// these fixed values are ever written into ORDER BY. "Entity" and "Owner" point at the
    /// EntityName and OwnerName column aliases of GetList, so they only work in that query.
    /// </summary>
    private static readonly Dictionary<string, string> SortFieldMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CreatedAt"] = "qr.\"Timestamp\"",
        ["Quota"] = "uq.\"Name\"",
        ["QuotaSize"] = "uq.\"Size\"",
        ["QuotaName"] = "uq.\"Name\"",
        ["QuotaId"] = "uq.\"Id\"",
        ["Entity"] = "EntityName",
        ["Owner"] = "OwnerName",
        ["EntityType"] = "qr.\"EntityType\"",
    };

    public QuotaRelationsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }
    
    public void Add(long entityId, EntityTypes entityType, long quotaId)
    {
        // Inserts a row only if the entity/type pair has no link yet. Calling it again for a
        // linked entity does nothing, even with a different quotaId, so Update is the way to move
        // an entity to another quota.
        const string query =
            """
                INSERT INTO public."QuotaEntityRelations"("QuotaId", "EntityId", "EntityType") 
                SELECT :quotaId, :entityId, :type 
                WHERE NOT EXISTS (SELECT "EntityId" FROM public."QuotaEntityRelations" 
                WHERE  "EntityId" = :entityId AND "EntityType" = :type LIMIT 1)
            """;
        using IDbConnection connection = GetConnection();
        connection.Query(query, new { quotaId, entityId, type = (int)entityType });   
    }
    
    public QuotaEntityRelation? GetByEntityId(EntityTypes type, long entityId)
    {
        const string query =
        """
            SELECT "QuotaId", "EntityType", "EntityId" FROM public."QuotaEntityRelations" 
            WHERE "EntityId" = :entityId AND  "EntityType" = :type LIMIT 1
        """;
        using IDbConnection connection = GetConnection();
        // Returns null when no row matches; LIMIT 1 keeps at most one row even if duplicates
        // exist.
        return connection.Query<QuotaEntityRelation>(query, new { entityId, type = (int)type }).FirstOrDefault();
    }

    public IEnumerable<QuotaEntityRelation> GetMany(EntityTypes type, ICollection<long> ids)
    {
        // Returns early on an empty list, because an empty IN () would not be valid SQL. The ids
        // are formatted with the invariant culture, so digits are never localized.
        if (!ids.FastAny()) return new List<QuotaEntityRelation>();
        var query =
            $"""
                SELECT "QuotaId", "EntityType", "EntityId" FROM public."QuotaEntityRelations" 
                WHERE "EntityId" IN ({ids.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))}) AND "EntityType" = :type 
            """;
        using IDbConnection connection = GetConnection();
        // Dapper buffers Query results by default, so the sequence is already loaded when the
        // connection is disposed.
        return connection.Query<QuotaEntityRelation>(query, new { type = (int)type });
    }
    
    public IEnumerable<QuotaEntityRelationExtended> GetList(QuotaRelationsListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Each LEFT JOIN also tests qr."EntityType", so only the table for the row's own type
        // produces values, and the CASE expressions pick from it. Directory and RoomMember both
        // read DocumentDirectories under separate aliases, dd and rm. A Role row has no OwnerId or
        // OwnerName branch, so both come back NULL. The du and ru joins resolve owner names
        // through dd and rm.
        string queryBase =
            $"""
                SELECT qr."Id",
                 qr."Timestamp", 
                 qr."EntityType",
                 qr."EntityId",
                   CASE
                   WHEN qr."EntityType" = {(int)EntityTypes.Role} THEN r."Name"
                   WHEN qr."EntityType" = {(int)EntityTypes.Directory} THEN dd."Name"
                   WHEN qr."EntityType" = {(int)EntityTypes.RoomMember} THEN rm."Name"
                   WHEN qr."EntityType" = {(int)EntityTypes.User} THEN u."Name"
                END AS EntityName,
                 uq."Name" AS QuotaName, 
                 uq."Id" AS QuotaId,
                 uq."Size" AS QuotaSize,
                 CASE
                   WHEN qr."EntityType" = {(int)EntityTypes.Directory} THEN dd."OwnerId"
                   WHEN qr."EntityType" = {(int)EntityTypes.RoomMember} THEN rm."OwnerId"
                   WHEN qr."EntityType" = {(int)EntityTypes.User} THEN u."Id"
                END AS OwnerId,
                CASE
                   WHEN qr."EntityType" = {(int)EntityTypes.Directory} THEN du."Name"
                   WHEN qr."EntityType" = {(int)EntityTypes.RoomMember} THEN ru."Name"
                   WHEN qr."EntityType" = {(int)EntityTypes.User} THEN u."Name"
               END AS OwnerName
                 FROM public."QuotaEntityRelations" qr 
                 JOIN public."UserQuotas" uq ON uq."Id" = qr."QuotaId"
                 LEFT JOIN public."Roles" r ON r."Id"=qr."EntityId"  AND qr."EntityType" = {(int)EntityTypes.Role}
                 LEFT JOIN public."DocumentDirectories" dd ON dd."Id"=qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.Directory}
                 LEFT JOIN public."DocumentDirectories" rm ON rm."Id"=qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.RoomMember}
                 LEFT JOIN public."Users" u ON u."Id" = qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.User}
                 LEFT JOIN public."Users" du ON du."Id" = dd."OwnerId" Left JOIN public."Users" ru ON ru."Id" = rm."OwnerId"
           """;
        // GetConditions must run before the parameter object below is built, because it rewrites
        // request.Query into the %...% pattern that :query is bound to.
        IList<string> conditions = GetConditions(request);
        string orderBy = BuildOrderBy(request);
        using IDbConnection connection = GetConnection();
        
        // Filters go first, then the ORDER BY from BuildOrderBy, then paging. :size and :offset
        // come from request.Size and request.Offset.
        return connection.Query<QuotaEntityRelationExtended>(
            queryBase + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty) + orderBy + " LIMIT :size OFFSET :offset ", new { request.Query, request.Size, request.Offset }, commandType: CommandType.Text);
    }

    public int GetListCount(QuotaRelationsListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string queryBase =
        $"""
            SELECT COUNT(qr."Id")
              FROM public."QuotaEntityRelations" qr 
              JOIN public."UserQuotas" uq ON uq."Id" = qr."QuotaId"
              LEFT JOIN public."Roles" r ON r."Id"=qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.Role}
              LEFT JOIN public."DocumentDirectories" dd ON dd."Id"=qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.Directory}
              LEFT JOIN public."Users" u ON u."Id" = qr."EntityId" AND qr."EntityType" = {(int)EntityTypes.User}
        """;
        IList<string> conditions = GetConditions(request);
        using IDbConnection connection = GetConnection();
        
        // Sends the same parameter object as GetList, so every placeholder GetConditions may add
        // has a value. ExecuteScalar reads the single COUNT value as an int.
        return connection.ExecuteScalar<int>(queryBase + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty), new { request.Query, request.Size, request.Offset }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Builds AND-joined filter fragments, one per filled request field; with no filters the list
    /// is empty and no WHERE clause is added.
    /// </summary>
    private static List<string> GetConditions(QuotaRelationsListRequest request)
    {
        List<string> conditions = [];
        if (request.Types.FastAny()) conditions.Add($"qr.\"EntityType\" IN ({request.Types.ToInJoin(x => ((int)x).ToString(System.Globalization.CultureInfo.InvariantCulture))})");
        if (request.QuotaIds.FastAny()) conditions.Add($"qr.\"QuotaId\" IN ({request.QuotaIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
        if (!string.IsNullOrWhiteSpace(request.Query))
        {
            // Changes the request in place, so "doc" becomes "%doc%". The ilike test then matches
            // the text anywhere in a name, ignoring case.
            request.Query = $"%{request.Query}%";
            // The search checks only dd, r, u and uq names.
            conditions.Add("(dd.\"Name\" ilike :query OR r.\"Name\" ilike :query OR u.\"Name\" ilike :query OR uq.\"Name\" ilike :query)");
        }
        if (request.CustomerIds.FastAny()) conditions.Add($"uq.\"CustomerId\" IN ({request.CustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
        // A user filter matches folders the user owns or a direct user link. The same id list is
        // written into both IN clauses.
        if (request.UserIds.FastAny()) conditions.Add($"(dd.\"OwnerId\" IN ({request.UserIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))}) OR u.\"Id\" IN ({request.UserIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))}))");

        return conditions;
    }

    /// <summary>
    /// The result starts with a space so it can be appended straight after the FROM/WHERE text.
    /// </summary>
    private static string BuildOrderBy(QuotaRelationsListRequest request)
    {
        string sortField = DefaultSortField;
        if (!string.IsNullOrWhiteSpace(request?.SortField))
        {
            // Trimming lets " quotasize " match "QuotaSize" in the case-insensitive map, which
            // yields uq."Size".
            sortField = request.SortField.Trim();
        }

        // An unknown sort name falls back to CreatedAt, which maps to qr."Timestamp", instead of
        // failing.
        if (!SortFieldMap.TryGetValue(sortField, out var sqlField))
        {
            sqlField = SortFieldMap[DefaultSortField];
        }

        // SortOrder 0, or a null request, selects SortDirectionEvbera; any other value selects
        // DESC.
        var sortOrder = request?.SortOrder == 0 
            ? SortDirectionEvbera 
            : SortDirectionDesc;

        // Детерминированный порядок: по выбранному полю + tie-breaker по Id
        return $" ORDER BY {sqlField} {sortOrder}, qr.\"Id\"  ";
    }

    public UserQuota? GetQuota(EntityTypes entityType, long entityId)
    {
        // There is no LIMIT; if several rows match, FirstOrDefault below keeps the first one the
        // database returns.
        const string query =
            $"""
                SELECT uq."Id", uq."Name", uq."Size", uq."CustomerId", uq."IsDefault", uq."StorageId" FROM public."QuotaEntityRelations" qr
                JOIN public."UserQuotas" uq ON qr."QuotaId" = uq."Id" 
                WHERE qr."EntityId" = :entityId AND qr."EntityType" = :type 
            """;
        using IDbConnection connection = GetConnection();
        return connection
            .Query<UserQuota>(query, new { entityId, type = (int)entityType }, commandType: CommandType.Text)
            .FirstOrDefault();
    }

    public IEnumerable<UserQuotaWithRelation> GetQuotaList(EntityTypes entityType, ICollection<long> entityIds)
    {
        // The empty check avoids an invalid empty IN list and returns an empty collection.
        if (!entityIds.FastAny()) return [];
        var query = 
            $"""
            SELECT uq."Id", uq."Name", uq."Size", uq."CustomerId", uq."IsDefault", uq."StorageId", qr."EntityType", qr."EntityId" FROM public."QuotaEntityRelations" qr
            JOIN public."UserQuotas" uq ON qr."QuotaId" = uq."Id" 
            WHERE qr."EntityId" IN 
            ({entityIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))}) AND qr."EntityType" = :type 
            """;
        using IDbConnection connection = GetConnection();
        return connection
            .Query<UserQuotaWithRelation>(query, new { type = (int)entityType }, commandType: CommandType.Text);
    }

    public bool HasSummaryStorageConflictForRole(long roleId, long storageId)
    {
        using IDbConnection connection = GetConnection();
        // True when some user in roleId also belongs to another role linked to a quota whose
        // StorageId is set and differs from storageId. Example: role 5 holds user 9, user 9 is
        // also in role 7, role 7's quota has StorageId 3, and storageId is 2, so the result is
        // true. Quotas with a NULL StorageId never count as a conflict.
        return connection.ExecuteScalar<bool>(
            """
            SELECT EXISTS (
            				SELECT 1 FROM public."RoleUserRelations" subject
            				JOIN public."RoleUserRelations" peer ON peer."UserId" = subject."UserId" AND peer."RoleId" <> subject."RoleId"
            				JOIN public."QuotaEntityRelations" relation ON relation."EntityType" = :roleType AND relation."EntityId" = peer."RoleId"
            				JOIN public."UserQuotas" quota ON quota."Id" = relation."QuotaId"
            				WHERE subject."RoleId" = :roleId AND quota."StorageId" IS NOT NULL AND quota."StorageId" <> :storageId)
            """,
            new { roleId, storageId, roleType = (int)EntityTypes.Role });
    }

    public bool HasSummaryStorageConflictForQuota(long quotaId, long storageId)
    {
        using IDbConnection connection = GetConnection();
        // Runs the same check as the role version, but starts from every role linked to quotaId.
        // It returns true if any member of those roles has another role whose quota sits on a
        // different, non-null storage.
        return connection.ExecuteScalar<bool>(
            """
            SELECT EXISTS (
            				SELECT 1 FROM public."QuotaEntityRelations" subjectRelation
            				JOIN public."RoleUserRelations" subject ON subject."RoleId" = subjectRelation."EntityId"
            				JOIN public."RoleUserRelations" peer ON peer."UserId" = subject."UserId" AND peer."RoleId" <> subject."RoleId"
            				JOIN public."QuotaEntityRelations" peerRelation ON peerRelation."EntityType" = :roleType AND peerRelation."EntityId" = peer."RoleId"
            				JOIN public."UserQuotas" quota ON quota."Id" = peerRelation."QuotaId"
            				WHERE subjectRelation."EntityType" = :roleType AND subjectRelation."QuotaId" = :quotaId
            				AND quota."StorageId" IS NOT NULL AND quota."StorageId" <> :storageId)
            """,
            new { quotaId, storageId, roleType = (int)EntityTypes.Role });
    }

    public async Task<IEnumerable<CounterContainer<long>>> GetRelationsCountAsync(ICollection<long> quotaIds)
    {
        // Quota ids with no links produce no row in the result rather than a zero count, so
        // callers must treat a missing id as 0.
        if (!quotaIds.FastAny()) return [];
        var query =
             $"""
                SELECT COUNT(*) as Count, "QuotaId" as Entity 
                 FROM public."QuotaEntityRelations" 
                 WHERE "QuotaId" IN ({quotaIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))}) 
                 GROUP BY "QuotaId"
             """;
        
        using IDbConnection connection = await GetConnectionAsync().ConfigureAwait(false);
        // The Count and Entity aliases are the names Dapper matches to CounterContainer members.
        return await connection.QueryAsync<CounterContainer<long>>(query, commandType: CommandType.Text).ConfigureAwait(false);
    }

    public void Delete(EntityTypes entityType, long entityId)
    {
        // Removes every link for the entity/type pair; if none exists, nothing happens and no
        // error is raised.
        const string query = "DELETE FROM public.\"QuotaEntityRelations\" WHERE \"EntityId\" = :entityId AND \"EntityType\" = :type";
        using IDbConnection connection = GetConnection();
        connection.Query(query, new { entityId, type = (int)entityType }, commandType: CommandType.Text);
    }

    public void Update(long entityId, EntityTypes entityType, long quotaId)
    {
        // Only changes an existing link. If the entity has none, no row is updated and none is
        // inserted, so Add must have run first.
        const string query = "UPDATE public.\"QuotaEntityRelations\" "
            + " SET \"QuotaId\" = :quotaId WHERE \"EntityId\" = :entityId AND \"EntityType\" = :type";
        using IDbConnection connection = GetConnection();
        connection.Query(query, new { entityId, type = (int)entityType, quotaId }, commandType: CommandType.Text);
    }
}
