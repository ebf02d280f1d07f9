/*
 * Stores and queries user action records in PostgreSQL through Dapper, together with their
 * localized descriptions, localized action type descriptions and per-customer export schedule
 * rows. Each public method gets its own connection from the base class, runs its SQL and disposes
 * the connection when it returns. The list and count queries share the same filter rules. Culture
 * parameters feed LATERAL subqueries that pick the row in the requested culture and fall back to a
 * second culture when that row is missing. Saving actions runs in one transaction and writes the
 * generated ids back onto the caller's objects, and a separate report sums login, download and
 * add-document actions per day and customer.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
#pragma warning disable CA1861
namespace Storage.Dal.Postgre.Impl.UserActions;

public sealed class UserActionRepository : RepositoryBase, IUserActionRepository
{
    /// <summary>
    /// Returns at most one localized description per action. Rows in either culture are ordered so
    /// the row whose Culture equals :culture comes first (true sorts before false under DESC), and
    /// LIMIT 1 keeps it. Example: with culture "de-DE" and fallback "de", a "de-DE" row wins over a
    /// "de" row, a lone "de" row is used, and with neither the LEFT JOIN yields a NULL description.
    /// The :culture and :fallbackCulture parameters must be present, which AddCultureParameters
    /// ensures.
    /// </summary>
    private const string DescriptionJoin = "LEFT JOIN LATERAL (SELECT d.\"Description\" FROM public.\"UserActionDescriptions\" d WHERE d.\"ActionId\" = ua.\"Id\" AND d.\"Culture\" IN (:culture, :fallbackCulture) ORDER BY (d.\"Culture\" = :culture) DESC LIMIT 1) ad ON true ";
    /// <summary>
    /// Same lateral type lookup as the two joins below, without any join keyword in front of it.
    /// </summary>
    private const string TypeDescriptionSubquery = "(SELECT t.\"Id\", t.\"Name\", t.\"Level\", t.\"System\" FROM public.\"UserActionTypeDescriptions\" t WHERE t.\"TypeCode\" = ua.\"TypeCode\" AND t.\"Culture\" IN (:culture, :fallbackCulture) ORDER BY (t.\"Culture\" = :culture) DESC LIMIT 1) td ON true ";
    /// <summary>
    /// The LEFT variant keeps actions that have no type description in either culture; for those,
    /// TypeName, Level and System come back NULL.
    /// </summary>
    private const string TypeDescriptionLeftJoin = "LEFT JOIN LATERAL (SELECT t.\"Id\", t.\"Name\", t.\"Level\", t.\"System\" FROM public.\"UserActionTypeDescriptions\" t WHERE t.\"TypeCode\" = ua.\"TypeCode\" AND t.\"Culture\" IN (:culture, :fallbackCulture) ORDER BY (t.\"Culture\" = :culture) DESC LIMIT 1) td ON true ";
    /// <summary>
    /// The INNER variant drops actions that have no type description in either culture. It is added
    /// only when filtering on td."Id", where such rows could not match anyway.
    /// </summary>
    private const string TypeDescriptionInnerJoin = "INNER JOIN LATERAL (SELECT t.\"Id\", t.\"Name\", t.\"Level\", t.\"System\" FROM public.\"UserActionTypeDescriptions\" t WHERE t.\"TypeCode\" = ua.\"TypeCode\" AND t.\"Culture\" IN (:culture, :fallbackCulture) ORDER BY (t.\"Culture\" = :culture) DESC LIMIT 1) td ON true ";

    /// <summary>
    /// Hands the connection provider and the StorageServerUserActions key to RepositoryBase, which
    /// supplies GetConnection and GetConnectionAsync.
    /// </summary>
    public UserActionRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerUserActions)
    {
    }

    /// <inheritdoc />
    public List<UserActionData>? Save(List<UserActionData>? items)
    {
        // A null list is returned as null without opening a connection.
        if (items == null)
            return null;

        using var connection = GetConnection();
        // BeginTransaction needs an open connection, so the connection is opened here unless it
        // already is.
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
        }

        // Every insert below joins this transaction, so either all of the items are stored or none
        // are.
        using var transaction = connection.BeginTransaction();

        try
        {
            foreach (var item in items)
            {
                // The partial ON CONFLICT skips an item whose non-null EventKey already exists. In
                // that case RETURNING yields no row, ExecuteScalar gives null, and Id is set to 0.
                // Items with a null EventKey are always inserted. Hash is the MD5 string of Json,
                // or null when Json is null.
                item.Id = connection.ExecuteScalar<long?>(
                    "INSERT INTO public.\"UserActions\" (\"UserId\",\"UserName\" ,\"Type\",\"TypeCode\",\"EntityId\" ,\"EntityType\" ,\"Description\" ,\"Date\" ,\"Json\"  ,\"Hash\", \"CustomerId\",\"IsAdditional\",\"EventKey\") "
                    + " VALUES (:UserId,:UserName,:Type,:TypeCode,:EntityId ,:EntityType ,:Description ,:Date  ,:Json ,:Hash, :CustomerId, :IsAdditional, :EventKey) ON CONFLICT (\"EventKey\") WHERE \"EventKey\" IS NOT NULL DO NOTHING RETURNING \"Id\";",
                    new
                    {
                        item.UserId,
                        item.UserName,
                        item.Type,
                        item.TypeCode,
                        item.EntityType,
                        item.Description,
                        item.Date,
                        item.Json,
                        item.EntityId,
                        Hash = item.Json?.ComputeMd5String(),
                        item.CustomerId,
                        item.IsAdditional,
                        item.EventKey
                    },
                    transaction) ?? 0;
            }

            transaction.Commit();
        }
        catch
        {
            // Any failure in an insert or in the commit undoes all rows from this call, and the
            // bare throw keeps the original stack trace. Ids already written to earlier items in
            // this call are not reset.
            transaction.Rollback();

            throw;
        }

        // Returns the same list instance, now with Id filled on each item.
        return items;
    }

    /// <inheritdoc />
    public List<UserActionDescription>? SaveDescriptions(List<UserActionDescription>? descriptions)
    {
        // A null or empty list is returned unchanged without a database round trip.
        if (descriptions == null || !descriptions.FastAny())
            return descriptions;

        var queries = new List<string>();
        var param = new DynamicParameters();
        // Builds one batched command. Each item gets index-suffixed placeholders so that names do
        // not collide. Example: two items produce VALUES(:ActionId0, …) and VALUES(:ActionId1, …),
        // joined by ";".
        for (var i = 0; i < descriptions.Count; i++)
        {
            var item = descriptions[i];
            var pActionId = $":ActionId{i}";
            var pCulture = $":Culture{i}";
            var pDescription = $":Description{i}";
            var query = $"INSERT INTO public.\"UserActionDescriptions\"(\"ActionId\", \"Culture\", \"Description\") VALUES({pActionId}, {pCulture}, {pDescription})";
        
            param.Add(pActionId, item.ActionId);
            param.Add(pDescription, item.Description);
            param.Add(pCulture, item.Culture);
        
            queries.Add(query);
        }
        var fullQuery = string.Join(";", queries);

        using var connection = GetConnection();
        // The whole batch goes out as one Execute with no explicit transaction and no conflict
        // clause. Dapper opens the connection itself if it is closed.
        connection.Execute(fullQuery, param);

        return descriptions;
    }

    /// <inheritdoc />
    public List<UserActionData> GetList(UserActionRequest actionRequest)
    {
        ArgumentNullException.ThrowIfNull(actionRequest);
        using var connection = GetConnection();
        var (query, param) = BuildGetListQuery(actionRequest);

        return connection.Query<UserActionData>(query, param).ToList();
    }

    /// <inheritdoc />
    public async Task<List<UserActionData>> GetListAsync(UserActionRequest actionRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actionRequest);
        // The cancellation token is used both for acquiring the connection and, through
        // CommandDefinition, for the query itself.
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (query, param) = BuildGetListQuery(actionRequest);

        var command = new CommandDefinition(query, param, cancellationToken: cancellationToken);
        return (await connection.QueryAsync<UserActionData>(command).ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// Turns each filter set on the request into a SQL fragment, and GetWhere turns the list into
    /// the WHERE clause. Both lateral joins are always present in the list query, because the
    /// selected columns read from ad and td.
    /// </summary>
    private static (string Query, DynamicParameters Param) BuildGetListQuery(UserActionRequest actionRequest)
    {
        var param = new DynamicParameters();
        var conditions = new List<string>();

        // Always added, because DescriptionJoin and TypeDescriptionLeftJoin in the final SELECT
        // reference these parameters.
        AddCultureParameters(param, actionRequest.Culture);

        if (!string.IsNullOrEmpty(actionRequest.Like))
        {
            // Case-insensitive substring match against both the stored description and the
            // localized one. Example: Like "report" becomes the parameter "%report%". Any % or _
            // typed by the user still act as wildcards.
            conditions.Add("(ua.\"Description\" ILIKE (:query) OR ad.\"Description\" ILIKE (:query))");
            param.Add(":query", $"%{actionRequest.Like}%");
        }

        if (actionRequest.TypeCodeIds.FastAny())
        {
            // Filters on td."Id", the id of the localized type description row chosen by the
            // lateral join, not on the TypeCode. Example: ids [3, 7] become td."Id" IN (3, 7).
            conditions.Add($"td.\"Id\" IN ({string.Join(", ", actionRequest.TypeCodeIds)})");
        }

        if (actionRequest.ActionTypes.FastAny())
        {
            conditions.Add($"ua.\"Type\" IN ({string.Join(", ", actionRequest.ActionTypes)})");
        }

        if (actionRequest.EntityTypes.FastAny())
        {
            conditions.Add($"ua.\"EntityType\" IN ({string.Join(", ", actionRequest.EntityTypes)})");
        }

        if (actionRequest.EntityIds.FastAny())
        {
            conditions.Add($"ua.\"EntityId\" IN ({string.Join(", ", actionRequest.EntityIds)})");
        }
        else
        {
            // Additional actions are excluded unless the request names specific entities. When it
            // does, additional actions of those entities are included.
            conditions.Add("ua.\"IsAdditional\" = false");
        }

        if (actionRequest.UserIds.FastAny())
        {
            var userIdsIn = string.Join(", ", actionRequest.UserIds);
            // Matches actions performed by the users as well as actions in which they appear as
            // collaboration participants. The same id list is used in both places.
            conditions.Add($"(ua.\"UserId\" IN ({userIdsIn}) OR ua.\"Id\" IN (SELECT \"ActionId\" FROM public.\"DocumentCollaborationParticipants\" WHERE \"UserId\" IN ({userIdsIn})))");
        }

        if (actionRequest.StartDate.HasValue)
        {
            // Together with the EndDate condition below, this forms a half-open range: StartDate
            // is inclusive and EndDate is exclusive.
            conditions.Add("ua.\"Date\" >= :StartDate");
            param.Add(":StartDate", actionRequest.StartDate);
        }

        if (actionRequest.EndDate.HasValue)
        {
            conditions.Add("ua.\"Date\" < :EndDate");
            param.Add(":EndDate", actionRequest.EndDate);
        }

        if (actionRequest.CustomerIds.FastAny())
        {
            conditions.Add($"ua.\"CustomerId\" IN ({actionRequest.CustomerIds.ToInJoin(x => x.ToString())})");
        }

        var where = conditions.GetWhere();

        // SortMode Desc is inserted into the SQL text as DESC; any other value sorts ascending.
        var orderAndLimit = $"ORDER BY ua.\"Date\" {(actionRequest.SortMode == Storage.Server.Contracts.SortMode.Desc ? "DESC" : "")}";

        // Paging is applied only when Offset or Size is set. A missing Size defaults to 20 and a
        // missing Offset to 0. Example: Offset 40 with no Size gives LIMIT(20) OFFSET 40. With
        // neither set, all matching rows are returned.
        if (actionRequest.Offset != null || actionRequest.Size != null)
            orderAndLimit += $" LIMIT({actionRequest.Size ?? 20}) OFFSET {actionRequest.Offset ?? 0} ";

        // Selects the localized ad."Description" in place of the stored one. It also aliases
        // UserName as Name and the type columns as TypeName, Level and System, so they map onto
        // UserActionData.
        var query = string.Format(CultureInfo.InvariantCulture,
            "SELECT ua.\"Id\"  ,ua.\"UserId\" ,ua.\"Type\",ua.\"EntityId\" ,ua.\"EntityType\", ua.\"TypeCode\", ad.\"Description\" ,ua.\"Date\" ,ua.\"Json\" ,ua.\"Hash\" ,ua.\"UserName\" as Name, td.\"Name\" as TypeName, td.\"Level\", td.\"System\" " +
            " FROM public.\"UserActions\" ua " + DescriptionJoin + TypeDescriptionLeftJoin + "{0} {1}", where, orderAndLimit);
        return (query, param);
    }

    /// <inheritdoc />
    public List<UserActionTypeInfo> GetActionTypes(int count, int offset, string? like, string culture)
    {
        // Returns type descriptions in the requested culture. A fallback-culture row is included
        // only when its TypeCode has no row in the requested culture. Results are ordered by Name
        // descending and paged by count and offset.
        var (cultureLang, fallbackCulture) = ResolveCultures(culture);
        var query = "SELECT \"Id\", \"TypeCode\", \"System\", \"Culture\", \"Name\", \"Level\"  FROM public.\"UserActionTypeDescriptions\" t WHERE (t.\"Culture\" = :culture OR (t.\"Culture\" = :fallbackCulture AND NOT EXISTS (SELECT 1 FROM public.\"UserActionTypeDescriptions\" c WHERE c.\"TypeCode\" = t.\"TypeCode\" AND c.\"Culture\" = :culture)))";
        if (!string.IsNullOrWhiteSpace(like))
        {
            query += " AND \"Name\" ILIKE :like ";
            // When like is blank it is still passed as a parameter, but the SQL text never
            // references it.
            like = $"%{like}%";
        }

        query += " ORDER BY \"Name\" desc LIMIT :count OFFSET :offset ";

        using var connection = GetConnection();
        var res = connection.Query<UserActionTypeInfo>(query, new { culture = cultureLang, fallbackCulture, like, count, offset })
            .ToList();
        return res;
    }

    /// <inheritdoc />
    public void UpdateActionTypeLevel(int level, long id)
    {
        using var connection = GetConnection();
        // The id selects one description row, and that row's TypeCode is used to set Level on the
        // rows of every culture for the type. If no row has this id, the subquery yields NULL, the
        // comparison matches nothing, and no row changes.
        connection.Query(
            "UPDATE public.\"UserActionTypeDescriptions\" SET \"Level\" = :level WHERE \"TypeCode\" = (SELECT \"TypeCode\" FROM public.\"UserActionTypeDescriptions\" WHERE \"Id\" = :id LIMIT 1)",
            new { level, id });
    }

    /// <inheritdoc />
    public List<UserActionTypeInfo> SaveActionTypes(List<UserActionTypeInfo>? types)
    {
        if (types == null)
            return null;

        using var connection = GetConnection();

        foreach (var type in types)
        {
            // Each type is inserted as a separate statement with no transaction. An existing
            // (TypeCode, Culture) row is left as it was. The returned list holds the caller's
            // input values, not the stored rows, and Ids are not filled.
            connection.Query(
                "INSERT INTO public.\"UserActionTypeDescriptions\"(\"TypeCode\", \"System\", \"Culture\", \"Name\", \"Level\") VALUES(:typeCode, :system, :culture, :name, :level) ON CONFLICT (\"TypeCode\",\"Culture\") DO NOTHING;",
                new { type.TypeCode, type.System, type.Culture, type.Name, type.Level });
        }

        return types;
    }

    /// <inheritdoc />
    public UserActionTypeInfo GetActionTypeByCode(string typeCode, string culture)
    {
        var (cultureLang, fallbackCulture) = ResolveCultures(culture);
        using var connection = GetConnection();
        // Picks the single best row, preferring the requested culture over the fallback. The
        // result is null when neither culture has the type.
        var query = "SELECT \"Id\", \"TypeCode\", \"System\", \"Culture\", \"Name\", \"Level\"  FROM public.\"UserActionTypeDescriptions\" WHERE \"Culture\" IN (:culture, :fallbackCulture) AND \"TypeCode\" = :typeCode ORDER BY (\"Culture\" = :culture) DESC LIMIT 1";
        var res = connection.Query<UserActionTypeInfo>(query, new { culture = cultureLang, fallbackCulture, typeCode }).FirstOrDefault();

        return res;
    }

    /// <summary>
    /// The first entry of the fallback chain is the requested culture. The second entry is used as
    /// the fallback only when the chain has more than two entries. Otherwise the fallback equals
    /// the culture itself, so the IN list and the ORDER BY both match a single culture.
    /// </summary>
    private static (string CultureLang, string FallbackCulture) ResolveCultures(string? culture)
    {
        var chain = culture.NormalizeCulture().GetCultureFallbackChain();
        var cultureLang = chain[0];
        var fallbackCulture = chain.Count > 2 ? chain[1] : cultureLang;
        return (cultureLang, fallbackCulture);
    }

    private static void AddCultureParameters(DynamicParameters param, string? culture)
    {
        var (cultureLang, fallbackCulture) = ResolveCultures(culture);
        param.Add(":culture", cultureLang);
        param.Add(":fallbackCulture", fallbackCulture);
    }

    /// <inheritdoc />
    public int Count(UserActionRequest actionRequest)
    {
        ArgumentNullException.ThrowIfNull(actionRequest);
        using var connection = GetConnection();

        var (query, param) = BuildCountQuery(actionRequest);

        return connection.ExecuteScalar<int>(query, param);
    }

    /// <inheritdoc />
    public async Task<int> CountAsync(UserActionRequest actionRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actionRequest);
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

        var (query, param) = BuildCountQuery(actionRequest);

        var command = new CommandDefinition(query, param, cancellationToken: cancellationToken);
        return await connection.ExecuteScalarAsync<int>(command).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same filters as BuildGetListQuery. The lateral joins are added only when a
    /// condition references their alias. Because each join yields at most one row per action,
    /// adding a join never multiplies the counted rows. Both culture parameters are always added,
    /// even when no join uses them.
    /// </summary>
    private static (string Query, DynamicParameters Param) BuildCountQuery(UserActionRequest actionRequest)
    {
        var joins = new List<string>();
        var conditions = new List<string>();
        var param = new DynamicParameters();

        AddCultureParameters(param, actionRequest.Culture);

        if (!string.IsNullOrEmpty(actionRequest.Like))
        {
            joins.Add(DescriptionJoin);
            conditions.Add("(ua.\"Description\" ILIKE (:query) OR ad.\"Description\" ILIKE (:query))");
            param.Add(":query", $"%{actionRequest.Like}%");
        }

        if (actionRequest.TypeCodeIds.FastAny())
        {
            joins.Add(TypeDescriptionInnerJoin);
            conditions.Add($"td.\"Id\" IN ({string.Join(", ", actionRequest.TypeCodeIds)})");
        }

        if (actionRequest.ActionTypes.FastAny())
        {
            conditions.Add($"ua.\"Type\" IN ({string.Join(", ", actionRequest.ActionTypes)})");
        }

        if (actionRequest.EntityTypes.FastAny())
        {
            conditions.Add($"ua.\"EntityType\" IN ({string.Join(", ", actionRequest.EntityTypes)})");
        }

        if (actionRequest.EntityIds.FastAny())
        {
            conditions.Add($"ua.\"EntityId\" IN ({string.Join(", ", actionRequest.EntityIds)})");
        }
        else
        {
            conditions.Add("ua.\"IsAdditional\" = false");
        }

        if (actionRequest.UserIds.FastAny())
        {
            var userIdsIn = string.Join(", ", actionRequest.UserIds);
            conditions.Add($"(ua.\"UserId\" IN ({userIdsIn}) OR ua.\"Id\" IN (SELECT \"ActionId\" FROM public.\"DocumentCollaborationParticipants\" WHERE \"UserId\" IN ({userIdsIn})))");
        }

        if (actionRequest.StartDate.HasValue)
        {
            conditions.Add("ua.\"Date\" >= :StartDate");
            param.Add(":StartDate", actionRequest.StartDate);
        }

        if (actionRequest.EndDate.HasValue)
        {
            conditions.Add("ua.\"Date\" < :EndDate");
            param.Add(":EndDate", actionRequest.EndDate);
        }

        if (actionRequest.CustomerIds.FastAny())
        {
            conditions.Add($"ua.\"CustomerId\" IN ({actionRequest.CustomerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
        }

        var where = conditions.GetWhere();

        // There is no ORDER BY or LIMIT here, so the count covers every matching row regardless of
        // the request's Offset and Size.
        var query = string.Format(CultureInfo.InvariantCulture,
            "SELECT COUNT(*) FROM public.\"UserActions\" ua {0} {1}", string.Join(" ", joins), where);

        return (query, param);
    }

    /// <inheritdoc />
    public void SaveSchedule(int customerId, ActionExportStatus status)
    {
        // Upsert keyed by CustomerId. An existing row only has its Status overwritten, and
        // LastActionDate is left untouched. The status is stored as its integer value.
        var query = "INSERT INTO public.\"UserActionsExportSchedule\"(\"CustomerId\", \"Status\") VALUES(:customerId, :status) " +
            "ON CONFLICT(\"CustomerId\") DO UPDATE SET \"Status\" = :status";
        using var connection = GetConnection();
        connection.Query(query, new { customerId, status = (int)status });
    }

    /// <inheritdoc />
    public List<UserActionExportSchedule> GetSchedule()
    {
        // Returns only schedule rows whose Status is 0.
        var query = "SELECT \"CustomerId\", \"LastActionDate\", \"Status\" FROM public.\"UserActionsExportSchedule\" WHERE \"Status\" = :status";
        using var connection = GetConnection();
        var res = connection.Query<UserActionExportSchedule>(query, new { status = 0 })
            .ToList();
        return res;
    }

    /// <inheritdoc />
    public void UpdateSchedule(UserActionExportSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        // Overwrites both LastActionDate and Status. A customer with no schedule row is left
        // unchanged, since no row is inserted.
        var query = "UPDATE public.\"UserActionsExportSchedule\" SET \"LastActionDate\" = :lastActionDate, \"Status\" = :status " +
            " WHERE \"CustomerId\" = :customerId";
        using var connection = GetConnection();
        connection.Query(query, new { lastActionDate = schedule.LastActionDate, status = schedule.Status, customerId = schedule.CustomerId });
    }

    /// <inheritdoc />
    public UserActionExportSchedule? GetSchedule(int customerId)
    {
        var query = "SELECT \"CustomerId\", \"LastActionDate\", \"Status\" FROM public.\"UserActionsExportSchedule\" WHERE \"CustomerId\" = :customerId";
        using var connection = GetConnection();
        var res = connection.Query<UserActionExportSchedule>(query, new { customerId })
            .FirstOrDefault();
        return res;
    }

    /// <inheritdoc />
    public IEnumerable<Server.Dal.Core.Entities.UserActivity> GetUserActivites(Server.Dal.Core.Entites.GetUserActivityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var from = request.From;
        var to = request.To;
        var customerId = request.CustomerId;
        var sort = request.SortField;

        // Builds the filters for the single requested customer. Unlike GetList, both date bounds
        // are inclusive here.
        var conditions = GetUserActivityConditions(new List<int> { customerId }, from, to);

        // Defaults to "Date", so enum values without a case keep date ordering. No direction is
        // appended, so sorting is always ascending.
        var sortBy = "\"Date\"";
        switch (sort)
        {
            case Server.Dal.Core.Entities.UserActivitySort.Date:
                sortBy = "\"Date\"";
                break;

            case Server.Dal.Core.Entities.UserActivitySort.Visitors:
                sortBy = "Visitors";
                break;

            case Server.Dal.Core.Entities.UserActivitySort.Files:
                sortBy = "Files";
                break;

            case Server.Dal.Core.Entities.UserActivitySort.Auths:
                sortBy = "Auths";
                break;

            case Server.Dal.Core.Entities.UserActivitySort.Documents:
                sortBy = "Documents";
                break;

            default:
                break;
        }

        // Aggregates in two levels. The inner query counts actions per day, type code, user and
        // customer for the three tracked type codes. The outer query groups by day and customer
        // and uses FILTER to sum those counts per type. Visitors counts the distinct users with at
        // least one login that day. Example: user A logs in 3 times and user B once on a day,
        // giving Auths 4 and Visitors 2. The unqualified condition columns resolve against u in
        // the inner query.
        var query =
              "SELECT date(ua.\"Date\"), ua.\"CustomerId\", "
            + $"sum(ua.count) filter (where ua.\"TypeCode\" = '{UserActionType.AddDocument}') as Documents,"
            + $"sum(ua.count) filter (where ua.\"TypeCode\" = '{UserActionType.DownloadFile}') as Files,"
            + $"sum(ua.count) filter (where ua.\"TypeCode\" = '{UserActionType.UserLogin}') as Auths,"
            + $"count(distinct ua.\"UserId\") filter (where ua.\"TypeCode\" = '{UserActionType.UserLogin}') as Visitors "
            + "from (select date(u.\"Date\") as \"Date\", u.\"UserId\", u.\"CustomerId\", u.\"TypeCode\", count(*) as count "
            + $"from \"UserActions\" u where u.\"TypeCode\" in ('{UserActionType.AddDocument}', '{UserActionType.UserLogin}', '{UserActionType.DownloadFile}') "
            + (conditions.FastAny() ? " and " + conditions.JoinWhere(" AND ") : string.Empty)
            + " group by date(u.\"Date\"), u.\"TypeCode\", u.\"UserId\", u.\"CustomerId\") as ua"
            + " GROUP BY \"Date\", ua.\"CustomerId\" ORDER BY "
            + sortBy
            + " "
            ;

        using var connection = GetConnection();

        // from and to are always passed, but the SQL references them only when
        // GetUserActivityConditions added the matching bound.
        var res = connection.Query<Server.Dal.Core.Entities.UserActivity>(
            query,
            new
            {
                from = from,
                to = to,
            }).ToList();

        return res;
    }

    /// <summary>
    /// Produces unqualified column fragments, so they can be placed inside the inner query over u.
    /// An empty customer list or a null date adds no condition for that part.
    /// </summary>
    private static List<string> GetUserActivityConditions(IEnumerable<int> customers, DateTime? from, DateTime? to)
    {
        var res = new List<string>();

        if (customers.FastAny())
            res.Add("\"CustomerId\" IN (" + customers.ToInJoin(x => x.ToString()) + ")");

        if (from != null)
            res.Add("\"Date\" >= :from");

        if (to != null)
            res.Add("\"Date\" <= :to");

        return res;
    }
}
