/*
 * Reads and writes per-user flags in the PostgreSQL table "UserCalendarListVisibility" that mark
 * whether a calendar is hidden in that user's list, running Dapper queries over connections from
 * the base repository. GetVisibilityMap returns only stored rows, so a calendar with no row is
 * missing from the map rather than mapped to false. Both upsert methods insert or overwrite the
 * row keyed by user and calendar, and set UpdatedAtUtc from the database's UTC clock.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Calendars.Entities;

namespace Storage.Dal.Postgre.Impl.Calendars
{
	public sealed class CalendarListVisibilityRepository : RepositoryBase, ICalendarListVisibilityRepository
	{
		#region constructors

		public CalendarListVisibilityRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		#endregion constructors

		#region ICalendarListVisibilityRepository implements

		public Dictionary<long, bool> GetVisibilityMap(long userId, IEnumerable<long> calendarIds)
		{
			if (calendarIds == null) return new Dictionary<long, bool>();

			var calendarIdList = calendarIds.Distinct().ToList();
			if (!calendarIdList.FastAny()) return new Dictionary<long, bool>();

			const string query = "SELECT \"CalendarId\", \"IsHiddenInList\" " +
								 "FROM public.\"UserCalendarListVisibility\" " +
								 "WHERE \"UserId\"=:userId AND \"CalendarId\" = ANY(:calendarIds)";

			var param = new DynamicParameters();
			param.Add("userId", userId, DbType.Int64);
			// The whole id list is bound as one array parameter and matched with ANY, so the SQL
			// text stays the same whatever the count.
			param.Add("calendarIds", calendarIdList.ToArray());

			using var connection = GetConnection();
			// ToDictionary cannot hit duplicate keys, because the ON CONFLICT target implies one
			// row per user and calendar.
			return connection.Query<CalendarVisibilityRow>(query, param).ToDictionary(x => x.CalendarId, x => x.IsHiddenInList);
		}

		public void UpsertVisibility(long userId, long calendarId, bool isHiddenInList)
		{
			const string query = "INSERT INTO public.\"UserCalendarListVisibility\"(\"UserId\",\"CalendarId\",\"IsHiddenInList\",\"UpdatedAtUtc\") " +
								 "VALUES (:userId,:calendarId,:isHiddenInList, timezone('utc', now())) " +
								 "ON CONFLICT (\"UserId\",\"CalendarId\") " +
								 "DO UPDATE SET \"IsHiddenInList\" = :isHiddenInList, \"UpdatedAtUtc\" = timezone('utc', now());";

			var param = new DynamicParameters();
			param.Add("userId", userId, DbType.Int64);
			param.Add("calendarId", calendarId, DbType.Int64);
			param.Add("isHiddenInList", isHiddenInList, DbType.Boolean);

			using var connection = GetConnection();
			connection.Execute(query, param, commandType: CommandType.Text);
		}

		public void BulkUpsertVisibility(long userId, IEnumerable<CalendarListVisibilityItem> items)
		{
			if (items == null) return;

			var list = items.ToList();
			if (!list.FastAny()) return;

			var sb = new StringBuilder();
			var param = new DynamicParameters();
			param.Add("userId", userId, DbType.Int64);

			sb.Append("INSERT INTO public.\"UserCalendarListVisibility\"(\"UserId\",\"CalendarId\",\"IsHiddenInList\",\"UpdatedAtUtc\") VALUES ");
			// Builds one multi-row INSERT with numbered parameters per item; two items give
			// (:userId,:calendarId0,:isHiddenInList0,…),(:userId,:calendarId1,:isHiddenInList1,…).
			// Items should carry distinct CalendarIds, since PostgreSQL rejects a DO UPDATE that
			// touches the same row twice in one command.
			for (var i = 0; i < list.Count; i++)
			{
				var item = list[i];
				var calendarIdParam = $":calendarId{i}";
				var hiddenParam = $":isHiddenInList{i}";

				if (i > 0) sb.Append(',');
				sb.Append($"(:userId,{calendarIdParam},{hiddenParam}, timezone('utc', now()))");

				param.Add($"calendarId{i}", item.CalendarId, DbType.Int64);
				param.Add($"isHiddenInList{i}", item.IsHiddenInList, DbType.Boolean);
			}

			sb.Append(" ON CONFLICT (\"UserId\",\"CalendarId\") DO UPDATE SET ");
			// EXCLUDED is the proposed row, so each conflicting row takes its own item's flag.
			sb.Append("\"IsHiddenInList\" = EXCLUDED.\"IsHiddenInList\", \"UpdatedAtUtc\" = timezone('utc', now());");

			using var connection = GetConnection();
			connection.Execute(sb.ToString(), param, commandType: CommandType.Text);
		}

		#endregion ICalendarListVisibilityRepository implements

		#region private classes

		/// <summary>
		/// Dapper fills these properties from the selected columns by matching names.
		/// </summary>
		private sealed class CalendarVisibilityRow
		{
			public long CalendarId { get; set; }

			public bool IsHiddenInList { get; set; }
		}

		#endregion private classes
	}
}
