/*
 * Reads and writes usage statistics in PostgreSQL through Dapper. It covers access-token, document
 * and file counts over an optional time window, per-owner file storage, per-date customer activity
 * with paging and totals, and a paged per-user space report with totals. Most read methods collect
 * condition strings in a list, and SqlHelper.GetWhere joins them with " AND ". Dates, counts and
 * offsets are bound as parameters, while sort columns and customer ids are spliced into the SQL
 * text. The activity listing and its total share GetUserActivityConditions, so both apply the same
 * filters.
 */
#nullable enable


namespace Storage.Dal.Postgre.Impl.Core;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Contracts.Helpers;
using UserActivity = Storage.Server.Dal.Core.Entities.UserActivity;
using UserSpaceStatisticsPage = Server.Dal.Core.Entities.UserSpaceStatisticsPage;

public sealed class StatisticRepository : RepositoryBase, IStatisticRepository
{
		public StatisticRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

    /// <summary>
    /// Builds a half-open window from startDate (inclusive) to endDate (exclusive). The same
    /// conditions and parameters are reused for three queries, so the AccessTokens, Documents and
    /// Files tables all need a "Timestamp" column. Any bound left null drops that side of the
    /// filter.
    /// </summary>
    public StatisticResponse Get(DateTime? startDate, DateTime? endDate)
    {
      var retval = new StatisticResponse();

      var conditions = new List<string>();
      var p = new DynamicParameters();
      if (startDate.HasValue)
      {
        var paramName="startDate";
        p.Add(paramName, startDate);
        conditions.Add("\"Timestamp\" >= :" + paramName);
      }
      
      if (endDate.HasValue)
      {
        var paramName="endDate";
        p.Add(paramName, endDate);
        conditions.Add("\"Timestamp\" < :" + paramName);
      }

      // Each row is one user with that user's token count. For example, rows (5,3) and (9,2) give
      // UniqueUsersCount 2 and UsersCount 5. With no rows, both stay at their defaults.
      var query = $"SELECT  \"UserId\" \"Item1\", count(\"Id\") as \"Item2\"  FROM public.\"AccessTokens\"  {SqlHelper.GetWhere(conditions, " AND ")} GROUP BY \"UserId\"";

      using (var cn = GetConnection())
      {
        var todayData = cn.Query<Tuple<long, long>>(query, p).ToList();

        if (todayData.FastAny())
        {
          retval.UniqueUsersCount = todayData.Count;
          retval.UsersCount = todayData.Sum(x => x.Item2);
        }

        // The document and file counts use the same window as the token counts above, so the three
        // figures describe the same period.
        query = "SELECT  count(\"Id\")   FROM public.\"Documents\"  "+ SqlHelper.GetWhere(conditions, " AND ");
        retval.DocumentsCount = cn.ExecuteScalar<long>(query, p);

        query = "SELECT  count(\"Id\")   FROM public.\"Files\"  "+SqlHelper.GetWhere(conditions, " AND ");
        retval.FilesCount = cn.ExecuteScalar<long>(query, p);

        // The today figures ignore the caller's window. The lower bound is UTC midnight of the
        // current day and there is no upper bound. The value is bound from an anonymous object
        // rather than the shared parameters.
        query = string.Format(CultureInfo.InvariantCulture,"SELECT  \"UserId\" \"Item1\", count(\"Id\") as \"Item2\"  FROM public.\"AccessTokens\"  {0} GROUP BY \"UserId\"", $" WHERE \"Timestamp\" >= @startDate");

        todayData = cn.Query<Tuple<long, long>>(query, new { startDate = DateTime.UtcNow.Date }).ToList(); ;// Today's users

        if (todayData.FastAny())
        {
          retval.TodayUniqueUsersCount = todayData.Count;
          retval.TodayUsersCount = todayData.Sum(x => x.Item2);
        }

        return retval;
      }
    }

    /// <summary>
    /// Produces one row per owner and MIME type, with the largest total byte size first. Any null
    /// argument leaves out that filter.
    /// </summary>
    public List<UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId)
    {
      var conditions = new List<string>();
      var p = new DynamicParameters();
      if (startDate.HasValue)
      {
        p.Add("startDate", startDate);
        conditions.Add("\"Timestamp\" >= :startDate");
      }

      if (endDate.HasValue)
      {
        p.Add("endDate", endDate);
        conditions.Add("\"Timestamp\" < :endDate");
      }

      if (userId.HasValue)
      {
        p.Add("userId", userId);
        conditions.Add("\"OwnerId\" = :userId");
      }

      using (var cn = GetConnection())
      {
        // Filters files by the given date range and owner when they are set. The size is in KiB
        // from integer division, so for example 3000 bytes gives 2.
        var query = "SELECT SUM(\"Size\")/1024 as \"Size\",Count(\"Id\") as \"Count\", \"OwnerId\", \"MimeType\"  FROM public.\"Files\"  " + SqlHelper.GetWhere(conditions, " AND ") + " GROUP BY \"OwnerId\",\"MimeType\"  order by SUM(\"Size\") desc";
        return cn.Query<UserStatistics>(query, p).ToList();
      }
    }

    public IEnumerable<UserActivity> GetUserActivity(
      ICollection<int> customers,
      int count,
      int offset,
      DateTime? from,
      DateTime? to,
      int sortOrder,
      UserActivitySort sortField)
    {
      // The offset and count registered here are bound to the LIMIT and OFFSET at the end of the
      // query. The date filters are added to this same parameter set by GetUserActivityConditions.
      var p = new DynamicParameters();
      p.Add(":offset", offset);
      p.Add(":count", count);

      var conditions = GetUserActivityConditions(customers, from, to, p);

      // Defaults to "Date" DESC. Only the listed enum values change the column, so any other
      // sortField keeps Date.
      var sortOrderField = "\"Date\"";
      var sortOrderSubString = "DESC";
      switch (sortField)
      {
        case UserActivitySort.By_Date:
          sortOrderField = "\"Date\"";
          break;

        case UserActivitySort.By_Visitors:
          sortOrderField = "Visitors";
          break;

        case UserActivitySort.By_Files:
          sortOrderField = "Files";
          break;

        case UserActivitySort.By_Auths:
          sortOrderField = "Auths";
          break;

        case UserActivitySort.By_Documents:
          sortOrderField = "Documents";
          break;
      }

      // A sortOrder of 0 drops DESC, which leaves the database's default ascending order. Any
      // other value sorts descending.
      if (sortOrder == 0) sortOrderSubString = "";

      // sortOrderField is spliced into the SQL text, so it must only ever come from the switch
      // above; unknown sort values fall back to Date DESC or ascending.
      var query = "SELECT \"Date\", SUM(\"Visitors\") as Visitors, SUM(\"Auths\") as Auths, SUM(\"Documents\") as Documents, SUM(\"Files\") as Files " +
                  "FROM public.\"UserActivityStatistics\" " + SqlHelper.GetWhere(conditions, " AND ") + " GROUP BY \"Date\" " +
                  $"ORDER BY {sortOrderField} {sortOrderSubString} " +
                  "LIMIT :count OFFSET :offset";

      using (var cn = GetConnection())
        return cn.Query<UserActivity>(query, p).ToList();
    }

    /// <summary>
    /// Appends the filters to a new list and binds the date bounds into the caller's parameter set.
    /// The caller must therefore send that same DynamicParameters object with the query that uses
    /// these conditions. Both date bounds are inclusive here, unlike the half-open window in Get.
    /// Customer ids are formatted as invariant integers and inlined into an IN list; an empty
    /// collection adds no customer filter.
    /// </summary>
    private static List<string> GetUserActivityConditions(
      ICollection<int> customers,
      DateTime? from,
      DateTime? to,
      DynamicParameters p)
    {
      var conditions = new List<string>();
      if (customers.FastAny())
        conditions.Add($"\"CustomerId\" IN ({customers.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");

      if (from.HasValue)
      {
        conditions.Add($"\"Date\" >= :from");
        p.Add(":from", from);
      }

      if (to.HasValue)
      {
        conditions.Add($"\"Date\" <= :to");
        p.Add(":to", to);
      }

      return conditions;
    }

    /// <summary>
    /// The inner query groups by Date, so the outer COUNT(*) is the number of distinct dates. That
    /// is the row count GetUserActivity pages through with the same filters. The outer sums add the
    /// per-date sums, which gives the overall totals. An aggregate without GROUP BY returns exactly
    /// one row, so First does not throw; the sums come back NULL when nothing matches.
    /// </summary>
    public UserActivity GetUserActivityTotal(
      ICollection<int> customers,
      DateTime? from,
      DateTime? to)
    {
      var p = new DynamicParameters();
      var conditions = GetUserActivityConditions(customers, from, to, p);

      var query = "SELECT COUNT(*)  as Count, SUM(inn.Visitors) as Visitors, SUM(inn.Auths) as Auths, SUM(inn.Documents) as Documents, SUM(inn.Files) as Files " +
        "FROM (" +
        "	SELECT SUM(\"Visitors\") as Visitors, SUM(\"Auths\") as Auths, SUM(\"Documents\") as Documents, SUM(\"Files\") as Files " +
          "from public.\"UserActivityStatistics\" " + SqlHelper.GetWhere(conditions, " AND ") + " GROUP BY \"Date\") as inn";

      using (var cn = GetConnection())
        return cn.Query<UserActivity>(query, p).First();
    }

    public UserSpaceStatisticsPage GetUsersSpacePage(
      ICollection<int> customers,
      int count,
      int offset,
      UserMetricsSort sortField,
      int sortOrder)
    {
      // Users whose Status is -1 are always excluded, whatever customers are given.
      var conditions = new List<string>
      {
          $"u.\"Status\" <> {-1}",
      };
      if (customers.FastAny())
        conditions.Add($"u.\"CustomerId\" IN ({customers.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");

      // Defaults to sorting by size. UserId is added as a second sort key in the same direction,
      // so rows with equal values keep a fixed order across pages.
      string sortField_ = "f.\"Size\"";
      switch (sortField)
      {
        case UserMetricsSort.By_Name:
          sortField_ = "f.\"Name\"";
          break;

        case UserMetricsSort.By_Files:
          sortField_ = "f.\"FilesCount\"";
          break;

        case UserMetricsSort.By_Documents:
          sortField_ = "f.\"DocumentsCount\"";
          break;

        default:
            break;
      }

      var sortOrderStr = "DESC";
      if (sortOrder == 0)
        sortOrderStr = "";

      // CTE f holds the filtered users and t holds a single row of totals. LEFT JOIN LATERAL ...
      // ON TRUE keeps that totals row even when the page is empty, with the user columns NULL. For
      // example, an offset beyond TotalCount returns one row that has totals but a null UserId.
      var query = "WITH f AS (SELECT m.\"UserId\", m.\"UsedMemory\" AS \"Size\", m.\"FilesCount\", m.\"DocumentsCount\", u.\"Name\" FROM public.\"UserMetrics\" m JOIN public.\"Users\" u ON u.\"Id\" = m.\"UserId\" "
                  + SqlHelper.GetWhere(conditions, " AND ")
                  + "), t AS (SELECT Count(*) AS \"TotalCount\", SUM(f.\"Size\")::bigint AS \"TotalSize\", SUM(f.\"FilesCount\")::bigint AS \"TotalFilesCount\", SUM(f.\"DocumentsCount\")::bigint AS \"TotalDocumentsCount\" FROM f) SELECT t.*, p.* FROM t LEFT JOIN LATERAL (SELECT f.\"UserId\", f.\"Size\", f.\"FilesCount\", f.\"DocumentsCount\", f.\"Name\" "
                  + $"FROM f ORDER BY {sortField_} {sortOrderStr}, f.\"UserId\" {sortOrderStr} "
                  + "LIMIT :count OFFSET :offset) p ON TRUE";

        List<UserSpaceRow> rows;
        using (var cn = GetConnection())
            rows = cn.Query<UserSpaceRow>(query, new { count, offset }).ToList();

        // Every row repeats the same totals, so reading them from the first row is enough.
        var first = rows.FirstOrDefault();

        return new UserSpaceStatisticsPage
        {
            Total = new UserSpaceStatistics
            {
                Count = first?.TotalCount ?? 0,
                Size = first?.TotalSize ?? 0,
                FilesCount = first?.TotalFilesCount ?? 0,
                DocumentsCount = first?.TotalDocumentsCount ?? 0
            }, 
            Items = rows
                .Where(x => x.UserId.HasValue)
                .Select(x => new UserSpaceStatistics
                {
                    UserId = x.UserId.Value,
                    Size = x.Size ?? 0,
                    FilesCount = x.FilesCount ?? 0,
                    DocumentsCount = x.DocumentsCount ?? 0,
                    Name = x.Name
                }).ToList()
        };
    }

    /// <summary>
    /// Flat shape of one joined result row. The user fields are nullable because the LEFT JOIN
    /// yields NULL for an empty page. The sums are nullable because SUM over no rows is NULL.
    /// </summary>
    private sealed class UserSpaceRow
    {
        public int TotalCount { get; set; }

        public long? TotalSize { get; set; }

        public long? TotalFilesCount { get; set; }

        public long? TotalDocumentsCount { get; set; }

        public long? UserId { get; set; }

        public long? Size { get; set; }

        public long? FilesCount { get; set; }

        public long? DocumentsCount { get; set; }

        public string? Name { get; set; }
    }

    /// <summary>
    /// Looks up the single row for one date and customer, and returns null when there is none.
    /// </summary>
    public UserActivity GetUserActivity(
			DateTime date,
			int customerId)
		{
			const string query = "SELECT \"Date\",\"CustomerId\", \"Visitors\", " +
				"\"Auths\", \"Documents\", \"Files\" FROM public.\"UserActivityStatistics\" " +
				"WHERE \"Date\" = :date AND \"CustomerId\" = :customerId LIMIT 1";

			using (var cn = GetConnection())
				return cn.QueryFirstOrDefault<UserActivity>(query, new { date, customerId });
		}

		public void UpdateUserActivity(UserActivity activity)
		{
			ArgumentNullException.ThrowIfNull(activity);

			// The UPDATE overwrites the counts of an existing row for the date and customer. The
			// INSERT adds the row only when none exists, so repeated calls leave one row holding
			// the latest values. Counts are replaced, not incremented.
			const string query = @"UPDATE public.""UserActivityStatistics"" SET ""Visitors"" = :visitors, ""Auths""=:auths, ""Documents"" = :documents, ""Files"" = :files WHERE ""Date"" = :date and ""CustomerId"" = :customerId;INSERT INTO public.""UserActivityStatistics""(""Date"",""CustomerId"",""Visitors"",""Auths"",""Documents"",""Files"") SELECT :date,:customerId,:visitors,:auths,:documents,:files WHERE NOT EXISTS( SELECT ""Date"" FROM public.""UserActivityStatistics"" WHERE ""Date"" = :date AND ""CustomerId"" = :customerId);";
			using (var connection = GetConnection())
				connection.Execute(
					query,
					new
					{
						date = activity.Date,
						customerId = activity.CustomerId,
						visitors = activity.Visitors,
						auths = activity.Auths,
						documents = activity.Documents,
						files = activity.Files
					});
		}
	}
