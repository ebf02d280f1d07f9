/*
 * Reads and maintains external shared-link records in PostgreSQL for a statistics view. Every read
 * gets its WHERE conditions and parameters from ExternalLinkStatisticsConditionsBuilder.Build.
 * Each filter counter then adds its own predicate or GROUP BY over FromTables. The list query runs
 * in two stages: an inner query filters, sorts and pages link ids, then an outer query joins those
 * ids back to every table to fetch the columns. An empty but non-null allowedCustomerIds means no
 * customer is accessible, so reads return empty or zero and writes do nothing without touching the
 * database. For SetEnabled and Delete, a null list adds no customer restriction.
 */
using Dapper;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class ExternalLinkStatisticsRepository
    : RepositoryBase, IExternalLinkStatisticsRepository
{
    /// <summary>
    /// The page size bounds are inclusive and are enforced by ValidateCount before any query runs.
    /// </summary>
    private const int MinCount = 1;
    private const int MaxCount = 200;
    /// <summary>
    /// These codes are matched against sl."EntityType" in EntityJoins, so a link joins only the one
    /// of Files, Documents or DocumentDirectories whose code it carries. SharedLinkEntityType
    /// selects the short links that belong to a shared link.
    /// </summary>
    private const int FileEntityType = 1;
    private const int DocumentEntityType = 2;
    private const int DirectoryEntityType = 3;
    private const int SharedLinkEntityType = 56;
    /// <summary>
    /// This is the fallback EntityName used when none of the three entity LEFT JOINs matched.
    /// </summary>
    private const string UnavailableEntityName = "Объект недоступен";

    /// <summary>
    /// The outer list query uses these joins. Because they are inner joins, links without a
    /// SharedLinksExtended row or a matching user are dropped.
    /// </summary>
    private const string CoreJoins =
        "JOIN public.\"SharedLinksExtended\" sle ON sle.\"SharedLinkId\" = sl.\"Id\" " +
        "JOIN public.\"Users\" u ON u.\"Id\" = sl.\"UserId\" ";

    /// <summary>
    /// HasPassword is computed in SQL, so the password value itself is never selected. Each
    /// COALESCE takes the value from whichever entity join matched, trying file, then document,
    /// then directory. These fields refer to the aliases sle, shortLink, file, doc and docdir, so
    /// any query using them needs both CoreJoins and EntityJoins.
    /// </summary>
    private static readonly string SelectFields =
        "sl.\"Id\", sl.\"Uid\", sl.\"EntityId\", sl.\"EntityType\", sl.\"UserId\", " +
        "sl.\"Timestamp\", sl.\"ExpirationDate\", sl.\"AccessType\", sl.\"LifeTime\", " +
        "sl.\"UrlType\", (sl.\"Password\" IS NOT NULL AND sl.\"Password\" <> '') AS \"HasPassword\", " +
        "sle.\"IsEnabled\", sle.\"LastAccessDate\", shortLink.\"Uid\" AS \"ShortUid\", " +
        $"COALESCE(file.\"Name\", doc.\"Name\", docdir.\"Name\", '{UnavailableEntityName}') AS \"EntityName\", " +
        "COALESCE(file.\"OwnerId\", doc.\"OwnerId\", docdir.\"OwnerId\") AS \"OwnerId\", " +
        "COALESCE(file.\"Timestamp\", doc.\"Date\", docdir.\"Date\") AS \"ModifiedDate\", " +
        $"{ExternalLinkStatisticsConditionsBuilder.RootFolderTypeExpression} AS \"RootFolderType\"";

    /// <summary>
    /// LEFT JOINs keep links whose target row or short link is missing. The target's columns then
    /// come back NULL and fall through the COALESCEs in SelectFields.
    /// </summary>
    private static readonly string EntityJoins =
        $"LEFT JOIN public.\"ShortLinks\" shortLink ON shortLink.\"EntityId\" = sl.\"Id\" AND shortLink.\"EntityType\" = {SharedLinkEntityType} " +
        $"LEFT JOIN public.\"Files\" file ON file.\"Id\" = sl.\"EntityId\" AND sl.\"EntityType\" = {FileEntityType} " +
        $"LEFT JOIN public.\"Documents\" doc ON doc.\"Id\" = sl.\"EntityId\" AND sl.\"EntityType\" = {DocumentEntityType} " +
        $"LEFT JOIN public.\"DocumentDirectories\" docdir ON docdir.\"Id\" = sl.\"EntityId\" AND sl.\"EntityType\" = {DirectoryEntityType} ";

    /// <summary>
    /// Unlike GetFilterFrom, this FROM clause always includes EntityJoins. The filter counters use
    /// it, including the RootFolderTypeExpression grouping that reads the entity aliases.
    /// </summary>
    private static readonly string FromTables =
        "FROM public.\"SharedLinks\" sl " +
        "JOIN public.\"SharedLinksExtended\" sle ON sle.\"SharedLinkId\" = sl.\"Id\" " +
        "JOIN public.\"Users\" u ON u.\"Id\" = sl.\"UserId\" " +
        EntityJoins;

    public ExternalLinkStatisticsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Only ids are filtered, sorted and paged in the inner query, which adds the entity joins only
    /// when the request needs them. The outer query then fetches all columns for that single page.
    /// For example, Count 50 and Offset 100 pick the ids of sorted rows 101 to 150.
    /// </summary>
    public ICollection<ExternalLinkStatisticsItem> GetExternalLinkStatisticItems(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before the customer check, so an out-of-range count throws even when no
        // customer is accessible.
        ValidateCount(request.Count);

        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return new List<ExternalLinkStatisticsItem>();

        var (conditions, parameters) =
            ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        var sortField = ExternalLinkStatisticsConditionsBuilder.GetSortField(request.SortField);
        var sortOrder = ExternalLinkStatisticsConditionsBuilder.GetSortOrder(request.SortOrder);
        // sl."Id" breaks ties between equal sort values, which keeps page boundaries stable across
        // requests. The outer query repeats the same ORDER BY because the derived table's row
        // order is not kept through the join.
        var orderBy = $"ORDER BY {sortField} {sortOrder}, sl.\"Id\" {sortOrder}";

        var pageSql =
            $"SELECT sl.\"Id\" " +
            $"{GetFilterFrom(request)} " +
            $"{SqlHelper.GetWhere(conditions, " AND ")} " +
            $"{orderBy} LIMIT :count OFFSET :offset";

        var sql =
            $"SELECT {SelectFields} " +
            $"FROM ({pageSql}) p " +
            $"JOIN public.\"SharedLinks\" sl ON sl.\"Id\" = p.\"Id\" " +
            $"{CoreJoins} {EntityJoins} {orderBy}";

        // Paging values are bound as parameters in the same collection Build returned, next to its
        // filter parameters.
        parameters.Add("count", request.Count);
        parameters.Add("offset", request.Offset);

        using var connection = GetConnection();
        return connection.Query<ExternalLinkStatisticsItem>(
            sql, parameters, commandType: System.Data.CommandType.Text).ToList();
    }

    /// <summary>
    /// Uses the same conditions and FROM clause as the list's inner query, minus paging, so the
    /// total matches what the pages walk through.
    /// </summary>
    public long GetCount(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return 0;

        var (conditions, parameters) =
            ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        var sql =
            "SELECT COUNT(*) " +
            $"{GetFilterFrom(request)} " +
            $"{SqlHelper.GetWhere(conditions, " AND ")}";

        using var connection = GetConnection();
        return connection.ExecuteScalar<long>(
            sql, parameters, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Upserts the flag: it inserts a SharedLinksExtended row for each matching link or updates the
    /// existing one. Ids missing from SharedLinks, or whose user is outside the allowed customers,
    /// produce no row from the SELECT and are left untouched.
    /// </summary>
    public void SetEnabled(
        ICollection<long> ids, bool isEnabled, ICollection<int> allowedCustomerIds)
    {
        if (!ids.FastAny())
            return;

        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return;

        // Ids are formatted with the invariant culture and inlined into the IN list.
        var idsSql = ids.ToInJoin(x => x.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        // For a non-null list, this inner join on Users restricts the SELECT to links of allowed
        // customers. For null it is empty and every listed id qualifies.
        var customerJoin = GetCustomerJoin(allowedCustomerIds);

        // In PostgreSQL, ON CONFLICT ("SharedLinkId") needs a unique index or constraint on that
        // column. EXCLUDED holds the value the INSERT tried to write.
        var sql =
            $"INSERT INTO public.\"SharedLinksExtended\" (\"SharedLinkId\", \"IsEnabled\") " +
            $"SELECT sl.\"Id\", :isEnabled FROM public.\"SharedLinks\" sl {customerJoin} " +
            $"WHERE sl.\"Id\" IN ({idsSql}) " +
            $"ON CONFLICT (\"SharedLinkId\") DO UPDATE SET \"IsEnabled\" = EXCLUDED.\"IsEnabled\"";

        using var connection = GetConnection();
        connection.Execute(
            sql, new { isEnabled }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Removes the dependent SharedLinksExtended rows first, then the SharedLinks rows. Both
    /// statements use the same id list and customer filter.
    /// </summary>
    public void Delete(ICollection<long> ids, ICollection<int> allowedCustomerIds)
    {
        if (!ids.FastAny())
            return;

        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return;

        var idsSql = ids.ToInJoin(x => x.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        // The filter names "UserId" unqualified, which resolves in both statements because each
        // reads only SharedLinks at that level.
        var customerFilter = GetCustomerFilter(allowedCustomerIds);

        using var connection = GetConnection();

        connection.Execute(
            $"DELETE FROM public.\"SharedLinksExtended\" WHERE \"SharedLinkId\" IN " +
            $"(SELECT \"Id\" FROM public.\"SharedLinks\" WHERE \"Id\" IN ({idsSql}) {customerFilter})",
            commandType: System.Data.CommandType.Text);

        connection.Execute(
            $"DELETE FROM public.\"SharedLinks\" WHERE \"Id\" IN ({idsSql}) {customerFilter}",
            commandType: System.Data.CommandType.Text);
    }

    #region Filter Counters

    /// <summary>
    /// The facet counters start from the same conditions as the list. ORDER BY Value DESC puts the
    /// most frequent key first. Columns are aliased Key and Value so Dapper can build each
    /// KeyValuePair.
    /// </summary>
    public async Task<IEnumerable<KeyValuePair<EntityTypes, int>>> GetObjectTypesFilterCounterAsync(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return new List<KeyValuePair<EntityTypes, int>>(0);

        var (conditions, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        // The integer EntityType column becomes the EntityTypes key.
        var sql = "SELECT COUNT(*) AS Value, sl.\"EntityType\" AS Key " +
                  FromTables +
                  SqlHelper.GetWhere(conditions, " AND ") +
                  " GROUP BY sl.\"EntityType\" ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.QueryAsync<KeyValuePair<EntityTypes, int>>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    public async Task<IEnumerable<KeyValuePair<Storage.Server.Contracts.Files.DirectoryType, int>>>
        GetRootDirectoryFilterCounterAsync(
            ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return new List<KeyValuePair<Storage.Server.Contracts.Files.DirectoryType, int>>(0);

        var (conditions, parameters) =
            ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        // PostgreSQL accepts an output column alias in GROUP BY, so "GROUP BY Key" groups by the
        // computed root-folder expression without repeating it.
        var sql =
            "SELECT COUNT(*) AS Value, " +
            $"{ExternalLinkStatisticsConditionsBuilder.RootFolderTypeExpression} AS Key " +
            FromTables +
            SqlHelper.GetWhere(conditions, " AND ") +
            " GROUP BY Key ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.QueryAsync<KeyValuePair<Storage.Server.Contracts.Files.DirectoryType, int>>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    public async Task<IEnumerable<KeyValuePair<long, int>>> GetUserFilterCounterAsync(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return new List<KeyValuePair<long, int>>(0);

        var (conditions, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        var sql = "SELECT COUNT(*) AS Value, sl.\"UserId\" AS Key " +
                  FromTables +
                  SqlHelper.GetWhere(conditions, " AND ") +
                  " GROUP BY sl.\"UserId\" ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.QueryAsync<KeyValuePair<long, int>>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    /// <summary>
    /// The two branches split links into complementary sets. Expired means an expiration date at or
    /// before now. Not expired means no date, or a date after now. timezone('utc', now()) gives the
    /// current UTC time without a time zone for this comparison.
    /// </summary>
    public async Task<long> GetExpirationStatusFilterCounterAsync(
        ExternalLinkListRequest request, bool isExpired, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return 0;

        var (conditions, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        if (isExpired)
        {
            conditions.Add("sl.\"ExpirationDate\" IS NOT NULL");
            conditions.Add("sl.\"ExpirationDate\" <= timezone('utc', now())");
        }
        else
        {
            conditions.Add("(sl.\"ExpirationDate\" IS NULL OR sl.\"ExpirationDate\" > timezone('utc', now()))");
        }

        var sql = "SELECT COUNT(*) as Value " + FromTables +
                  SqlHelper.GetWhere(conditions, " AND ") + " ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<long>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    public async Task<long> GetPasswordExistsFilterCounterAsync(
        ExternalLinkListRequest request, bool isExists, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return 0;

        var (conditions, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        // An empty string counts as no password, the same rule HasPassword uses in SelectFields.
        conditions.Add(isExists
            ? "(sl.\"Password\" IS NOT NULL AND sl.\"Password\" <> '')"
            : "(sl.\"Password\" IS NULL OR sl.\"Password\" = '')");

        var sql = "SELECT COUNT(*) as Value " + FromTables +
                  SqlHelper.GetWhere(conditions, " AND ") + " ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<long>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    public async Task<long> GetAccessTypeFilterCounterAsync(
        ExternalLinkListRequest request, Storage.Server.Contracts.AccessType accessType, ICollection<int> allowedCustomerIds)
    {
        if (HasNoAccessibleCustomers(allowedCustomerIds))
            return 0;

        var (conditions, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, allowedCustomerIds);

        // A link matches when its AccessType contains every bit of accessType. For example, 3
        // matches 3 and 7 but not 1, and 0 matches every row.
        conditions.Add("(sl.\"AccessType\" & :accessType) = :accessType");
        parameters.Add("accessType", (int)accessType);

        var sql = "SELECT COUNT(*) as Value " + FromTables +
                  SqlHelper.GetWhere(conditions, " AND ") + " ORDER BY Value DESC";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<long>(
            sql, parameters, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
    }

    #endregion

    /// <summary>
    /// EntityJoins are added only when the builder reports that the request needs them, so simple
    /// filters skip the four LEFT JOINs in the paging and count queries.
    /// </summary>
    private static string GetFilterFrom(ExternalLinkListRequest request)
    {
        var entityJoins = ExternalLinkStatisticsConditionsBuilder.RequiresEntityJoins(request)
            ? EntityJoins
            : string.Empty;

        return
            "FROM public.\"SharedLinks\" sl " +
            "JOIN public.\"SharedLinksExtended\" sle ON sle.\"SharedLinkId\" = sl.\"Id\" " +
            "JOIN public.\"Users\" u ON u.\"Id\" = sl.\"UserId\" " +
            entityJoins;
    }

    /// <summary>
    /// A null list means no restriction and returns false. An empty list returns true, which makes
    /// callers short-circuit.
    /// </summary>
    private static bool HasNoAccessibleCustomers(ICollection<int> customerIds)
    {
        return customerIds != null && !customerIds.FastAny();
    }

    /// <summary>
    /// SetEnabled, the only caller, has no other Users join, so the alias u does not clash.
    /// </summary>
    private static string GetCustomerJoin(ICollection<int> customerIds)
    {
        if (customerIds == null)
            return string.Empty;

        var customerIdsSql = customerIds.ToInJoin(
            x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return $"JOIN public.\"Users\" u ON u.\"Id\" = sl.\"UserId\" AND u.\"CustomerId\" IN ({customerIdsSql})";
    }

    /// <summary>
    /// Starts with AND because it is appended after an existing WHERE clause.
    /// </summary>
    private static string GetCustomerFilter(ICollection<int> customerIds)
    {
        if (customerIds == null)
            return string.Empty;

        var customerIdsSql = customerIds.ToInJoin(
            x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return $"AND \"UserId\" IN (SELECT \"Id\" FROM public.\"Users\" WHERE \"CustomerId\" IN ({customerIdsSql}))";
    }

    /// <summary>
    /// A count of 0 or 201 throws, while 1 and 200 pass.
    /// </summary>
    private static void ValidateCount(int count)
    {
        if (count < MinCount || count > MaxCount)
            throw new ArgumentOutOfRangeException(nameof(count),
                $"Count must be between {MinCount} and {MaxCount}.");
    }
}
