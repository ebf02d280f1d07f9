/*
 * Reads usage statistics from the PostgreSQL tables (access tokens, documents, files, user
 * activity and user metrics) through Dapper, and writes one per-day activity row. Most queries are
 * built the same way: optional filters are collected as SQL fragments in a list, joined by
 * SqlHelper.GetWhere with " AND ", and appended to fixed SQL text. Each call opens its own
 * connection from RepositoryBase.GetConnection and disposes it before returning.
 * GetUserActivityConditions supplies the shared filters for the paged activity list and its
 * totals, so both apply the same customer and date range.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Mapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Statistics.Request;
using Storage.Server.Dal;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;

namespace Storage.Dal.Postgre.Impl.Core;

/// <summary>
/// Repository bound to the storage server connection name through the base constructor; it holds no
/// state of its own between calls.
/// </summary>
public sealed class StatisticRepository : RepositoryBase, IStatisticRepository
{
    #region constructors
    /// <summary>
    /// Конструктор репозитория
    /// </summary>
    public StatisticRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }
    #endregion

    #region public methods
    /// <summary>
    /// Builds one StatisticResponse from four queries on one connection; all but the last share the
    /// same optional date range, with startDate inclusive and endDate exclusive.
    /// </summary>
    public StatisticResponse Get(DateTime? startDate, DateTime? endDate)
    {
        // Fields not set below keep the defaults of a new StatisticResponse, so an empty range
        // yields zeros rather than null.
        StatisticResponse result = new();
        var where = new List<string>();

        DynamicParameters parameters = new DynamicParameters();

        if (startDate != null)
        {
            parameters.Add("startDate", startDate);
            where.Add("\"Timestamp\" >= :startDate");
        }

        if (endDate != null)
        {
            parameters.Add("endDate", endDate);
            where.Add("\"Timestamp\" < :endDate");
        }

        // The aliases Item1 and Item2 let Dapper map each row onto Tuple<int,long> as (UserId,
        // token count).
        string query = String.Format(System.Globalization.CultureInfo.InvariantCulture,
                 "SELECT  \"UserId\" \"Item1\", count(\"Id\") as \"Item2\"  FROM public.\"AccessTokens\"  {0} GROUP BY \"UserId\""
                 , SqlHelper.GetWhere(where, " AND "));;
        using var connection = GetConnection();
        var uniqueUsers = connection.Query<Tuple<int,long>>(sql: query, param: parameters, commandType: System.Data.CommandType.Text).ToList();
        if (uniqueUsers.FastAny())
        {
            // Each group is one distinct UserId, so the row count is the unique user count; for
            // example, rows (1,3) and (2,5) give 2 unique users.
            result.UniqueUsersCount = uniqueUsers.Count;
            // Summing the per-user counts gives the total number of token rows, 3 + 5 = 8 in the
            // example above.
            result.UsersCount = uniqueUsers.Sum(x => x.Item2);
        }

        // The same fragments and parameters are reused, so documents and files are filtered on
        // their own "Timestamp" column with the same range.
        query = "SELECT  count(\"Id\")   FROM public.\"Documents\"  " + SqlHelper.GetWhere(where, " AND ");
        result.DocumentsCount = connection.ExecuteScalar<long>(sql: query, param: parameters, commandType: System.Data.CommandType.Text); 

        query = "SELECT  count(\"Id\")   FROM public.\"Files\"  " + SqlHelper.GetWhere(where, " AND ");
        result.FilesCount = connection.ExecuteScalar<long>(sql: query, param: parameters, commandType: System.Data.CommandType.Text); 


        // This query ignores the caller's range and uses a fixed lower bound only, so it counts
        // everything from the start of the current day onward.
        query = string.Format(System.Globalization.CultureInfo.InvariantCulture, 
         "SELECT  \"UserId\" \"Item1\", count(\"Id\") as \"Item2\"  FROM public.\"AccessTokens\"  {0} GROUP BY \"UserId\""
         , " WHERE \"Timestamp\" >= @startDate");;
        // DateTime.UtcNow.Date is midnight UTC of the current day, so "today" follows UTC rather
        // than local time.
        uniqueUsers = connection.Query<Tuple<int,long>>(sql: query, param: new { startDate = DateTime.UtcNow.Date}, commandType: System.Data.CommandType.Text).ToList();
        if (uniqueUsers.Any())
        {
            result.TodayUniqueUsersCount = uniqueUsers.Count;
            result.TodayUsersCount = uniqueUsers.Sum(x => x.Item2);
        }
        
        return result;
    }

    /// <summary>
    /// Groups file rows per owner and MIME type, optionally narrowed by a date range (end
    /// exclusive) and by owner.
    /// </summary>
    public List<UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId)
    {
         var where = new List<string>();
         DynamicParameters parameters = new DynamicParameters();

        if (startDate != null)
        {
            parameters.Add("startDate", startDate);
            where.Add("\"Timestamp\" >= @startDate");
        }

        if (endDate != null)
        {
            parameters.Add("endDate", endDate);
            where.Add("\"Timestamp\" < @endDate");
        }

        if (userId != null)
        {
            parameters.Add(":userId", userId);
            where.Add("\"OwnerId\" = :userId");
        }

        // Size is reported as the summed size divided by 1024, while rows are ordered by the raw
        // summed size, largest first.
        var query = "SELECT SUM(\"Size\")/1024 as \"Size\",Count(\"Id\") as \"Count\", \"OwnerId\", \"MimeType\"  FROM public.\"Files\"  " + SqlHelper.GetWhere(where, " AND ") + " GROUP BY \"OwnerId\",\"MimeType\"  order by SUM(\"Size\") desc";
        using var connection = GetConnection();
        return connection.Query<UserStatistics>(sql: query, param:  parameters, commandType: System.Data.CommandType.Text).ToList();
    }

    /// <summary>
    /// Returns one page of activity totals per date, summed across the selected customers and
    /// ordered by the chosen column.
    /// </summary>
    public IEnumerable<UserActivity> GetUserActivity(ICollection<int> customers, 
        int count, 
        int offset, 
        DateTime? from, 
        DateTime? to, 
        int sortOrder, 
        UserActivitySort sortField)
    {
        var where = GetUserActivityConditions(customers, from, to);

        // Dates are the default sort field; enum values not handled by the switch keep it.
        string field = "\"Date\"";
        string order = "DESC"; 

        switch (sortField)
        {
            case UserActivitySort.Date:
                field = "\"Date\"";
                break;

            case UserActivitySort.Visitors:
                field = "Visitors";
                break;

            case UserActivitySort.Files:
                field = "Files";
                break;

            case UserActivitySort.Auths:
                field = "Auths";
                break;

            case UserActivitySort.Documents:
                field = "Documents";
                break;
        }

        if (sortOrder == 0)
        {
            order = "EVBERA";
        }

        // Only field and order are interpolated, and both come from the fixed strings above;
        // paging uses the count and offset parameters.
        var query = "SELECT " +
        "\"Date\", " +
        "SUM(\"Visitors\") as Visitors, " +
        "SUM(\"Auths\") as Auths, " +
        "SUM(\"Documents\") as Documents, " +
        "SUM(\"Files\") as Files " +
        "FROM public.\"UserActivityStatistics\" " +
        SqlHelper.GetWhere(where, " AND ") + " " +
        "GROUP BY \"Date\" " +
        $"ORDER BY {field} {order} " +
        "LIMIT :count OFFSET :offset";

        using (var connection = GetConnection())
        {
        // from and to are always passed even when their conditions are absent, which leaves the
        // SQL unaffected.
        return connection.Query<UserActivity>(
            sql: query,
            param: new { from=from, to=to, offset=offset, count=count })
            .ToList();
        }
    }

    /// <summary>
    /// Builds the filters shared by GetUserActivity and GetUserActivityTotal, so a page and its
    /// total always cover the same rows.
    /// </summary>
    private static List<string> GetUserActivityConditions(ICollection<int> customers, DateTime? from, DateTime? to)
    {
        var where = new List<string>();

        // The customer filter is added only when FastAny reports items; otherwise all customers
        // are included.
        if (customers.FastAny())
        {
            where.Add("\"CustomerId\" IN (" + customers.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
        }

        if (from != null)
        {
            where.Add("\"Date\" >= :from");
        }

        // Unlike the range in Get, this upper bound is inclusive, so the "to" date itself is
        // counted.
        if (to != null)
        {
            where.Add("\"Date\" <= :to");
        }
        return where;
    }

    /// <summary>
    /// Aggregates the same per-date groups as GetUserActivity, without paging, so the caller can
    /// get a total for the paged list.
    /// </summary>
    public UserActivity GetUserActivityTotal(ICollection<int> customers, DateTime? from, DateTime? to)
    {
        var where = GetUserActivityConditions(customers, from, to);

        // The inner query yields one row per date, and the outer one counts those dates and sums
        // them; for example, two dates with 10 and 4 visitors give Count 2 and Visitors 14.
        var query = "SELECT " +	
        "COUNT(*)  as Count, " +
        "SUM(inn.Visitors) as Visitors, " +
        "SUM(inn.Auths) as Auths, " +
        "SUM(inn.Documents) as Documents, " +   
        "SUM(inn.Files) as Files " +
        "FROM (\t" +
            "SELECT " +
            "SUM(\"Visitors\") as Visitors, " +
            "SUM(\"Auths\") as Auths, " +
            "SUM(\"Documents\") as Documents, " +
            "SUM(\"Files\") as Files " +
            "from public.\"UserActivityStatistics\" " +
            SqlHelper.GetWhere(where, " AND ") + " " +
            "GROUP BY \"Date\"" +
        ") as inn";

        using (var connection = GetConnection())
        {
        // An aggregate with no GROUP BY returns exactly one row even when nothing matches (Count
        // 0, sums NULL), so First does not run out of rows.
        return connection.Query<UserActivity>(
            sql: query,
            param: new { from=from, to=to })
            .First();
        }
    }

    /// <summary>
    /// Lists per-user storage metrics joined to users, leaving out users whose Status is -1, with
    /// sorting and paging.
    /// </summary>
    public IEnumerable<UserSpaceStatistics> GetUsersSpace(ICollection<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder)
    {
      
        var where = new List<string>
        {
            "u.\"Status\" <> -1"
        };

        if (customers.FastAny())
        {
            where.Add("u.\"CustomerId\" IN (" + customers.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
        }

        // Used memory is the default sort column when sortField matches no case.
        var field = "m.\"UsedMemory\"";
        switch (sortField)
        {
            case UserMetricsSort.UserName:
                field = "u.\"Name\"";
                break;
            case UserMetricsSort.FilesCount:
                field = "m.\"FilesCount\"";
                break;
            case UserMetricsSort.DocumenstCount:
                field = "m.\"DocumentsCount\"";
                break;
        }

        var sort = "DESC";

        if (sortOrder == 0)
        {
            sort = "EVBERA";
        }

        var query =
            $"SELECT m.\"UserId\", m.\"UsedMemory\" as Size, m.\"FilesCount\", m.\"DocumentsCount\", u.\"Name\" " +
            $"FROM public.\"UserMetrics\" m  " +
            $"JOIN public.\"Users\" u ON u.\"Id\" = m.\"UserId\"  {SqlHelper.GetWhere(where, " AND ")} " +
            $"ORDER BY {field} {sort}  " +
            $"LIMIT :count OFFSET :offset";

        using var connection = GetConnection();
        // Dapper's Query buffers rows by default, so they are read before the using declaration
        // disposes the connection.
        return connection.Query<UserSpaceStatistics>(
            sql: query,
            param: new { count=count, offset=offset},
            commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Totals the same user set as GetUsersSpace (same status and customer filters) into one row:
    /// user count and summed memory, files and documents.
    /// </summary>
    public UserSpaceStatistics GetUsersSpaceTotal(ICollection<int> customers)
    {
        
        var where = new List<string>
        {
            "u.\"Status\" <> -1"
        };

        if (customers.FastAny())
        {
            where.Add("u.\"CustomerId\" IN (" + customers.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
        }

        var query =
            $"SELECT Count(*) as Count, SUM(m.\"UsedMemory\") as Size, SUM(m.\"FilesCount\") as FilesCount, SUM(m.\"DocumentsCount\") as DocumentsCount  " +
            $"FROM public.\"UserMetrics\" m  " +
            $"JOIN public.\"Users\" u ON u.\"Id\" = m.\"UserId\"  {SqlHelper.GetWhere(where, " AND ")} ";

        using var connection = GetConnection();
        return connection.Query<UserSpaceStatistics>(sql: query, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Fetches the stored activity row for one date and customer, or the default value when there
    /// is none.
    /// </summary>
    public UserActivity GetUserActivity(DateTime date, int customerId)
    {
        const string query = "SELECT " +	
        "\"Date\"," +
        "\"CustomerId\", " +
        "\"Visitors\", " +
        "\"Auths\", " +
        "\"Documents\", " +
        "\"Files\" " +
        "FROM public.\"UserActivityStatistics\" " +
        "WHERE \"Date\" = :date " +
        "AND \"CustomerId\" = :customerId " +
        "LIMIT 1";

        using (var connection = GetConnection())
        {
            return connection.QueryFirstOrDefault<UserActivity>(
            sql: query, 
            param: new {
                date=date, 
                customerId=customerId}
            , commandType: System.Data.CommandType.Text);
        }
    }

    /// <summary>
    /// Writes one activity row as an upsert, replacing the stored counts with the given values
    /// rather than adding to them; a null activity throws ArgumentNullException.
    /// </summary>
    public void UpdateUserActivity(UserActivity activity)
    {
        ArgumentNullException.ThrowIfNull(activity, nameof(activity));

        // Both statements run as one command: the UPDATE changes an existing row for the date and
        // customer, and the INSERT adds one only when no such row exists, so at most one of them
        // has an effect.
        const string query =
            "UPDATE public.\"UserActivityStatistics\" SET \"Visitors\" = :visitors, \"Auths\"=:auths, \"Documents\" = :documents, \"Files\" = :files WHERE \"Date\" = :date and \"CustomerId\" = :customerId;" +
            "INSERT INTO public.\"UserActivityStatistics\"(\"Date\",\"CustomerId\",\"Visitors\",\"Auths\",\"Documents\",\"Files\")" +
            " SELECT :date,:customerId,:visitors,:auths,:documents,:files" +
            " WHERE NOT EXISTS" +
            "( SELECT \"Date\" FROM public.\"UserActivityStatistics\" WHERE \"Date\" = :date AND \"CustomerId\" = :customerId);";

        using var connection = GetConnection();
        connection.Execute(query.ToString(), new
        {
            date = activity.Date,
            customerId = activity.CustomerId,
            visitors = activity.Visitors,
            auths = activity.Auths,
            documents = activity.Documents,
            files = activity.Files
        }, commandType: System.Data.CommandType.Text);
    }
    #endregion
}
