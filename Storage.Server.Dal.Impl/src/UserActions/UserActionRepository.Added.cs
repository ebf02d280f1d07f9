/*
 * Stores and reads the side data of the user-action log: culture-specific names of action types,
 * action descriptions, export schedules kept per customer, and daily activity totals. Each method
 * opens one connection from GetConnection and runs plain Dapper commands, with no transaction held
 * across calls. The two action-type reads first pass the requested culture through
 * ResolveCultures, so their SQL can prefer that culture and fall back to a second one. The
 * schedule methods all work on the UserActionsExportSchedule table, one row per CustomerId.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Dal.Impl.UserActions
{
	public sealed partial class UserActionRepository
	{
		private const string SelectActionTypes = "SELECT [Id], [TypeCode], [System], [Culture], [Name], [Level] FROM [dbo].[UserActionTypeDescriptions]";

		/// <summary>
		/// Inserts the descriptions in one command; a null or empty list is returned as is.
		/// </summary>
		public List<UserActionDescription> SaveDescriptions(List<UserActionDescription> descriptions)
		{
			if (descriptions == null || descriptions.Count == 0)
				return descriptions;
			using var connection = GetConnection();
			// Dapper runs this insert once for each element of the projected sequence, and no
			// transaction is used, so a failure partway through leaves the earlier rows in place.
			connection.Execute("INSERT INTO [dbo].[UserActionDescriptions] ([ActionId], [Culture], [Description]) VALUES (@ActionId, @Culture, @Description)",
				descriptions.Select(x => new { x.ActionId, x.Culture, x.Description }));
			return descriptions;
		}

		/// <summary>
		/// One row per type code: the row of the requested culture, or of the fallback culture when
		/// the requested one is missing; optionally filtered by name, paged, names descending.
		/// </summary>
		public List<UserActionTypeInfo> GetActionTypes(int count, int offset, string like, string culture)
		{
			var (cultureLang, fallbackCulture) = ResolveCultures(culture);
			// The NOT EXISTS keeps this to one row per type code: a fallback-culture row is taken
			// only when its code has no row in the requested culture. When both cultures are the
			// same, only requested-culture rows come back.
			var query = SelectActionTypes + " t with(nolock) WHERE (t.[Culture] = @culture OR (t.[Culture] = @fallbackCulture AND NOT EXISTS (SELECT 1 FROM [dbo].[UserActionTypeDescriptions] c with(nolock) WHERE c.[TypeCode] = t.[TypeCode] AND c.[Culture] = @culture)))";
			if (!string.IsNullOrWhiteSpace(like))
			{
				query += " AND t.[Name] LIKE @like";
				// The wildcards are added after the condition is built, so "copy" is matched as
				// "%copy%". A blank filter still passes the parameter, but the SQL never uses it.
				like = $"%{like}%";
			}
			// SQL Server needs an ORDER BY before OFFSET/FETCH, so the sort by name also keeps the
			// pages stable.
			query += " ORDER BY t.[Name] DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
			using var connection = GetConnection();
			return connection.Query<UserActionTypeInfo>(query, new { culture = cultureLang, fallbackCulture, like, count, offset }).ToList();
		}

		/// <summary>
		/// Sets the level on every culture row of the type code of the given row.
		/// </summary>
		public void UpdateActionTypeLevel(int level, long id)
		{
			using var connection = GetConnection();
			// When no row has this id, the subquery yields NULL and nothing is updated.
			connection.Execute("UPDATE [dbo].[UserActionTypeDescriptions] SET [Level] = @level WHERE [TypeCode] = (SELECT TOP 1 [TypeCode] FROM [dbo].[UserActionTypeDescriptions] WHERE [Id] = @id)",
				new { level, id });
		}

		/// <summary>
		/// An existing (TypeCode, Culture) pair is left unchanged.
		/// </summary>
		public List<UserActionTypeInfo> SaveActionTypes(List<UserActionTypeInfo> types)
		{
			if (types == null)
				return null;
			using var connection = GetConnection();
			foreach (var type in types)
			{
				// The existence check runs inside the same statement as the insert. Each type is
				// sent as its own command, so rows inserted before a failure stay.
				connection.Execute("INSERT INTO [dbo].[UserActionTypeDescriptions] ([TypeCode], [System], [Culture], [Name], [Level]) SELECT @TypeCode, @System, @Culture, @Name, @Level " +
				                   "WHERE NOT EXISTS (SELECT 1 FROM [dbo].[UserActionTypeDescriptions] WHERE [TypeCode] = @TypeCode AND [Culture] = @Culture)",
					new { type.TypeCode, type.System, type.Culture, type.Name, type.Level });
			}
			return types;
		}

		/// <summary>
		/// The row of the type code in the requested culture, else in the fallback culture.
		/// </summary>
		public UserActionTypeInfo GetActionTypeByCode(string typeCode, string culture)
		{
			var (cultureLang, fallbackCulture) = ResolveCultures(culture);
			using var connection = GetConnection();
			// The CASE ranks the requested culture 0 and the fallback 1, so TOP 1 prefers the
			// requested row. The result is null when neither culture has the code.
			return connection.Query<UserActionTypeInfo>(
				"SELECT TOP 1 [Id], [TypeCode], [System], [Culture], [Name], [Level] FROM [dbo].[UserActionTypeDescriptions] with(nolock) WHERE [Culture] IN (@culture, @fallbackCulture) AND [TypeCode] = @typeCode ORDER BY CASE WHEN [Culture] = @culture THEN 0 ELSE 1 END",
				new { culture = cultureLang, fallbackCulture, typeCode }).FirstOrDefault();
		}

		private static (string CultureLang, string FallbackCulture) ResolveCultures(string culture)
		{
			var chain = culture.NormalizeCulture().GetCultureFallbackChain();
			var cultureLang = chain[0];
			// The second entry is used only when the chain has more than two entries. A chain of
			// three gives its second entry as the fallback, while a chain of two returns the
			// requested culture twice.
			var fallbackCulture = chain.Count > 2 ? chain[1] : cultureLang;
			return (cultureLang, fallbackCulture);
		}

		/// <summary>
		/// Sets the status of the customer's export schedule, adding the row when there is none; an
		/// existing row keeps its LastActionDate.
		/// </summary>
		public void SaveSchedule(int customerId, ActionExportStatus status)
		{
			using var connection = GetConnection();
			// The insert runs only when the update matched no row. A new row gets only CustomerId
			// and Status from here.
			connection.Execute(@"UPDATE [dbo].[UserActionsExportSchedule] SET [Status] = @status WHERE [CustomerId] = @customerId;
IF @@ROWCOUNT = 0 INSERT INTO [dbo].[UserActionsExportSchedule] ([CustomerId], [Status]) VALUES (@customerId, @status);", new { customerId, status = (int)status });
		}

		/// <summary>
		/// The schedules whose status is 0.
		/// </summary>
		public List<UserActionExportSchedule> GetSchedule()
		{
			using var connection = GetConnection();
			return connection.Query<UserActionExportSchedule>("SELECT [CustomerId], [LastActionDate], [Status] FROM [dbo].[UserActionsExportSchedule] with(nolock) WHERE [Status] = @status",
				new { status = 0 }).ToList();
		}

		public void UpdateSchedule(UserActionExportSchedule schedule)
		{
			ArgumentNullException.ThrowIfNull(schedule);
			using var connection = GetConnection();
			// Both columns are overwritten. A customer with no schedule row is left without one,
			// because this update adds nothing.
			connection.Execute("UPDATE [dbo].[UserActionsExportSchedule] SET [LastActionDate] = @lastActionDate, [Status] = @status WHERE [CustomerId] = @customerId",
				new { lastActionDate = schedule.LastActionDate, status = schedule.Status, customerId = schedule.CustomerId });
		}

		public UserActionExportSchedule GetSchedule(int customerId)
		{
			using var connection = GetConnection();
			return connection.Query<UserActionExportSchedule>("SELECT [CustomerId], [LastActionDate], [Status] FROM [dbo].[UserActionsExportSchedule] with(nolock) WHERE [CustomerId] = @customerId",
				new { customerId }).FirstOrDefault();
		}

		/// <summary>
		/// Per day of the customer: documents added, files downloaded, sign-ins and distinct signed-in
		/// users (Visitors), in the order of the requested field.
		/// </summary>
		public IEnumerable<Storage.Server.Dal.Core.Entities.UserActivity> GetUserActivites(GetUserActivityRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			var conditions = new List<string> { "u.[CustomerId] = @customerId", "u.[TypeCode] IN (@addDocument, @userLogin, @downloadFile)" };
			// From and To are compared with the stored timestamp before it is cut to a date, and
			// both bounds are inclusive.
			if (request.From != null)
				conditions.Add("u.[Date] >= @from");
			if (request.To != null)
				conditions.Add("u.[Date] <= @to");
			// Only these fixed column names reach ORDER BY, and the sort is always ascending. Any
			// other value sorts by day.
			var sortBy = request.SortField switch
			{
				Storage.Server.Dal.Core.Entities.UserActivitySort.Visitors => "[Visitors]",
				Storage.Server.Dal.Core.Entities.UserActivitySort.Files => "[Files]",
				Storage.Server.Dal.Core.Entities.UserActivitySort.Auths => "[Auths]",
				Storage.Server.Dal.Core.Entities.UserActivitySort.Documents => "[Documents]",
				_ => "[Date]"
			};
			// The inner query counts actions per day, type, user and customer, and the outer query
			// adds those counts up per day. For example, if user 5 signs in twice on a day and
			// user 7 once, Auths is 3 and Visitors is 2.
			var query =
				"SELECT ua.[Date], ua.[CustomerId], " +
				"SUM(CASE WHEN ua.[TypeCode] = @addDocument THEN ua.[Count] ELSE 0 END) AS [Documents], " +
				"SUM(CASE WHEN ua.[TypeCode] = @downloadFile THEN ua.[Count] ELSE 0 END) AS [Files], " +
				"SUM(CASE WHEN ua.[TypeCode] = @userLogin THEN ua.[Count] ELSE 0 END) AS [Auths], " +
				"COUNT(DISTINCT CASE WHEN ua.[TypeCode] = @userLogin THEN ua.[UserId] END) AS [Visitors] " +
				"FROM (SELECT CAST(u.[Date] AS DATE) AS [Date], u.[UserId], u.[CustomerId], u.[TypeCode], COUNT(*) AS [Count] FROM [dbo].[UserActions] u with(nolock) " +
				"WHERE " + string.Join(" AND ", conditions) +
				" GROUP BY CAST(u.[Date] AS DATE), u.[TypeCode], u.[UserId], u.[CustomerId]) AS ua " +
				"GROUP BY ua.[Date], ua.[CustomerId] ORDER BY " + sortBy;
			using var connection = GetConnection();
			return connection.Query<Storage.Server.Dal.Core.Entities.UserActivity>(query, new
			{
				customerId = request.CustomerId,
				from = request.From,
				to = request.To,
				addDocument = UserActionType.AddDocument.ToString(),
				userLogin = UserActionType.UserLogin.ToString(),
				downloadFile = UserActionType.DownloadFile.ToString()
			}).ToList();
		}
	}
}
