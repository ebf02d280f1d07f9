/*
 * Runs aggregate statistics queries with Dapper. Each method opens and disposes its own connection
 * from the base class. Filters are collected as condition strings and joined by
 * SqlHelper.GetWhere. Values are bound as parameters, except customer ids in the space queries,
 * which are written into the SQL as text. Paged queries have a matching total method that applies
 * the same filters. UpdateUserActivity writes the per-date, per-customer rows that the activity
 * methods sum.
 */
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;

namespace Storage.Server.Dal.Impl.Core;

public sealed partial class StatisticRepository : RepositoryBase, IStatisticRepository
{
	public StatisticRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Runs five queries on one connection: token counts per user, document and file counts in the
	/// range, and token counts for today.
	/// </summary>
	public StatisticResponse Get(DateTime? startDate, DateTime? endDate)
	{
		var res = new StatisticResponse();

		var conditions = new List<string>();

		var dynamicParameters = new DynamicParameters();

		if (startDate != null)
		{
			dynamicParameters.Add("startDate", startDate);
			conditions.Add("[Timestamp] >= @startDate");
		}

		if (endDate != null)
		{
			dynamicParameters.Add("endDate", endDate);
			conditions.Add("[Timestamp] < @endDate");
		}

		// {0} receives the WHERE text; the same template is reused at the end with a fixed today
		// filter.
		const string query = @"SELECT  [UserId] as [Item1], count([Id]) as [Item2]  FROM [dbo].[AccessTokens] with(nolock) {0} GROUP BY [UserId]";

		var q = string.Format(CultureInfo.InvariantCulture,query, SqlHelper.GetWhere(conditions, " AND "));

		using (var c = GetConnection())
		{
			// Each row is one user with its token count, mapped by the Item1 and Item2 aliases;
			// rows (5,2) and (7,3) give UniqueUsersCount 2 and UsersCount 5.
			var totalUsers = c.Query<Tuple<int,int>>(q, dynamicParameters, commandType: System.Data.CommandType.Text).ToList();

			// With no rows, both user counts keep the values StatisticResponse was created with.
			if (totalUsers.FastAny())
			{
				res.UniqueUsersCount = totalUsers.Count;
				res.UsersCount = totalUsers.Sum(x => x.Item2);
			}


			// Reuses the same condition list and parameters, since Documents and Files also filter
			// on [Timestamp].
			q = @"SELECT  count([Id])   FROM [dbo].[Documents] with(nolock) " + SqlHelper.GetWhere(conditions, " AND ");

			res.DocumentsCount = c.ExecuteScalar<long>(q, dynamicParameters, commandType: System.Data.CommandType.Text);

			q = @"SELECT  count([Id])   FROM [dbo].[Files] with(nolock) " + SqlHelper.GetWhere(conditions, " AND ");

			res.FilesCount = c.ExecuteScalar<long>(q, dynamicParameters, commandType: System.Data.CommandType.Text);

			// This filter ignores startDate and endDate and takes the current UTC date at midnight
			// as its lower bound.
			q = string.Format(CultureInfo.InvariantCulture, query, " WHERE [Timestamp] >= @startDate");

			totalUsers = c.Query<Tuple<int, int>>(q, new { startDate = DateTime.UtcNow.Date }, commandType: System.Data.CommandType.Text).ToList();

			if (totalUsers.FastAny())
			{
				res.TodayUniqueUsersCount = totalUsers.Count;
				res.TodayUsersCount = totalUsers.Sum(x => x.Item2);
			}
		}

		return res;
	}

	/// <summary>
	/// Returns one row per owner and MIME type, with total size divided by 1024 and the file count,
	/// largest total size first.
	/// </summary>
	public List<UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId)
	{
		var conditions = new List<string>();

		var dynamicParameters = new DynamicParameters();

		if (startDate != null)
		{
			dynamicParameters.Add("startDate", startDate);
			conditions.Add("[Timestamp] >= @startDate");
		}

		if (endDate != null)
		{
			dynamicParameters.Add("endDate", endDate);
			conditions.Add("[Timestamp] < @endDate");
		}

		if (userId != null)
		{
			dynamicParameters.Add("@userId", userId);
			conditions.Add("[OwnerId] = @userId");
		}

		// The division happens in SQL, but the ORDER BY uses the undivided SUM([Size]).
		var query = @"SELECT SUM([Size])/1024 as [Size],Count([Id]) as [Count], [OwnerId], [MimeType]  FROM [dbo].[Files] WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ") + @" GROUP BY [OwnerId],[MimeType]  order by SUM([Size]) desc";

		using var c = GetConnection();

		return c.Query<UserStatistics>(query, dynamicParameters, commandType: System.Data.CommandType.Text).ToList();
	}

	/// <summary>
	/// Returns one page of per-date sums across the selected customers; GetUserActivityTotal gives
	/// the matching totals.
	/// </summary>
	public IEnumerable<UserActivity> GetUserActivity(ICollection<int> customers, int count, int offset, DateTime? from, DateTime? to, int sortOrder, UserActivitySort sortField)
	{
		var conditions = GetUserActivityConditions(customers, from, to);

		var field = "Date";
		var order = "DESC";

		// Any other sortField keeps "Date". Each name matches a column alias in the SELECT below,
		// so ORDER BY can use it.
		switch (sortField)
		{
			case UserActivitySort.Date:
				field = nameof(UserActivity.Date);

				break;
			case UserActivitySort.Visitors:
				field = nameof(UserActivity.Visitors);

				break;
			case UserActivitySort.Files:
				field = nameof(UserActivity.Files);

				break;
			case UserActivitySort.Auth:
				field = nameof(UserActivity.Auths);

				break;
			case UserActivitySort.Documents:
				field = nameof(UserActivity.Documents);

				break;
		}

		// Zero leaves the direction empty, which SQL sorts ascending; any other value sorts
		// descending.
		if (sortOrder == 0)
		{
			order = "";
		}


		// OFFSET/FETCH needs an ORDER BY, so the sort clause must stay before it.
		var query = $"SELECT [Date], " +
			        $"SUM(Visitors) as Visitors, " +
			        $"SUM(Auths) as Auths, " +
			        $"SUM(Documents) as Documents, " +
			        $"SUM(Files) as Files " +
			        $"FROM [dbo].[UserActivityStatistics] with(nolock) " +
			        $"{SqlHelper.GetWhere(conditions, " AND ")} " +
			        $"GROUP BY Date " +
			        $"ORDER BY {field} {order} " +
			        $"OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

		using var c = GetConnection();

		// Dapper expands @customers into a list for the IN clause. from and to are moved three
		// hours forward before binding, while the Date column is compared unchanged.
		return c.Query<UserActivity>(query, new { customers, from = from?.AddHours(3), to = to?.AddHours(3), offset, count }).ToList();
	}

	/// <summary>
	/// Shared by the paged and total activity queries so both apply the same filters; an empty
	/// customers collection adds no customer filter, and the to bound is inclusive.
	/// </summary>
	private static List<string> GetUserActivityConditions(ICollection<int> customers, DateTime? from, DateTime? to)
	{
		var conditions = new List<string>();

		if (customers.FastAny())
		{
			conditions.Add("CustomerId in @customers");
		}

		if (from != null)
		{
			conditions.Add("Date >= @from");
		}

		if (to != null)
		{
			conditions.Add("Date <= @to");
		}

		return conditions;
	}

	public UserActivity GetUserActivityTotal(ICollection<int> customers, DateTime? from, DateTime? to)
	{
		var conditions = GetUserActivityConditions(customers, from, to);

		// The inner query makes one row per date, so Count is the number of dates available to
		// page through; for example, three dates give Count 3, with Visitors summed across them.
		var query = @"SELECT COUNT(*)  as Count, " +
                    @$"SUM(inn.Visitors) as Visitors, " +
		            @$"SUM(inn.Auths) as Auths, " +
		            @$"SUM(inn.Documents) as Documents, " +
		            @$"SUM(inn.Files) as Files " +
		            @$"FROM " +
                    @$"(	SELECT SUM(Visitors) as Visitors, " +
                    @$"SUM(Auths) as Auths, " +
                    @$"SUM(Documents) as Documents, " +
                    @$"SUM(Files) as Files " +
                    @$"FROM [dbo].[UserActivityStatistics] {SqlHelper.GetWhere(conditions, " AND ")}" +
                    @$" GROUP BY Date) as inn";

		using var c = GetConnection();

		// An aggregate without GROUP BY returns one row even when nothing matches, so First() has
		// a row to take.
		return c.Query<UserActivity>(query, new { customers, from = from?.AddHours(3), to = to?.AddHours(3) }).First();
	}

	/// <summary>
	/// Pages users joined to their metrics, excluding users whose Status is -1, sorted by used
	/// memory unless another field is chosen.
	/// </summary>
	public IEnumerable<UserSpaceStatistics> GetUsersSpace(ICollection<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder)
	{
		var conditions = new List<string>
		{
			"u.[Status] <> -1"
		};

		if (customers.FastAny())
		{
			// Customer ids are formatted with the invariant culture and written into the SQL as
			// text, so only count and offset are bound as parameters.
			conditions.Add($"u.CustomerId IN ({customers.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
		}

		var field = "m.[UsedMemory]";

		switch (sortField)
		{
			case UserMetricsSort.User:
				field = "u.[Name]";

				break;
			case UserMetricsSort.FilesCount:
				field = "m.[FilesCount]";
				
				break;
			case UserMetricsSort.DocumentsCount:
				field = "m.[DocumentsCount]";

				break;
		}

		var order = "DESC";

		// Same direction rule as the activity paging: zero means ascending.
		if (sortOrder == 0)
		{
			order = "";
		}


		var query = $"SELECT m.UserId, m.UsedMemory as Size, m.FilesCount, m.DocumentsCount, u.Name " + 
		            $"FROM [dbo].[UserMetrics] m with(nolock)   " +
		            $"JOIN [dbo].[Users] u with(nolock) ON u.Id = m.UserId  {SqlHelper.GetWhere(conditions, " AND ")} " +
		            $"ORDER BY {field} {order}  " +
		            $"OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY ";

		using var c = GetConnection();

		return c.Query<UserSpaceStatistics>(query, new { count, offset }, commandType: System.Data.CommandType.Text);
	}

	/// <summary>
	/// Sums metrics over the same user filter as GetUsersSpace; Count is the number of matching
	/// users.
	/// </summary>
	public UserSpaceStatistics GetUsersSpaceTotal(ICollection<int> customers)
	{
		var conditions = new List<string>
		{
			"u.[Status] <> -1"
		};

		if (customers.FastAny())
		{
			conditions.Add($"u.CustomerId IN ({customers.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
		}

		var query = $"SELECT Count(*) as Count, SUM(m.UsedMemory) as Size, SUM(m.FilesCount) as FilesCount, SUM(m.DocumentsCount) as DocumentsCount " + 
		            $"FROM [dbo].[UserMetrics] m with(nolock) " +
		            $"JOIN [dbo].[Users] u ON u.Id = m.UserId  {SqlHelper.GetWhere(conditions, " AND ")} ";

		using var c = GetConnection();

		return c.Query<UserSpaceStatistics>(query, commandType: System.Data.CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// Reads the single row for one date and customer, or returns null when none exists.
	/// </summary>
	public UserActivity? GetUserActivity(DateTime date, int customerId)
	{
		const string query = @"SELECT [Date],[CustomerId], [Visitors], [Auths], [Documents], [Files] FROM [dbo].[UserActivityStatistics] with(nolock) WHERE Date = @date AND CustomerId = @customerId";

		using var c = GetConnection();

		return c.Query<UserActivity>(query, new { date, customerId }, commandType: System.Data.CommandType.Text).FirstOrDefault();
	}

	public void UpdateUserActivity(UserActivity activity)
	{
		ArgumentNullException.ThrowIfNull(activity, nameof(activity));

		// Runs an UPDATE, then an INSERT guarded by NOT EXISTS, so the row for a date and customer
		// is created when missing and overwritten when present.
		const string query = @"UPDATE [dbo].[UserActivityStatistics] SET Visitors = @visitors, Auths=@auths, Documents = @documents, Files = @files WHERE Date = @date and CustomerId = @customerId; INSERT INTO [dbo].[UserActivityStatistics](Date,CustomerId,Visitors,Auths,Documents,Files) SELECT @date,@customerId,@visitors,@auths,@documents,@files WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[UserActivityStatistics] WHERE Date = @date AND CustomerId = @customerId);";

		using var c = GetConnection();

		c.Query(query, new
		{
			activity.Date,
			activity.CustomerId,
			activity.Visitors,
			activity.Auths,
			activity.Documents,
			activity.Files

        }, commandType: System.Data.CommandType.Text);
	}
}
